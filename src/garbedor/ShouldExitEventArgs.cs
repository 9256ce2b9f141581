/*
 * Declares a callback taking a source object and an exit code.
 */
namespace garbedor
{
    public delegate void ShouldExitHandler(object source, int exitCode);
}
