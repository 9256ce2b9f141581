/*
 * Declares indexed, read-only access to a counted list of history strings.
 */
namespace conlib
{
    public interface IHistoryProvider
    {
        int Count { get; }
        string this[int idx] { get; }
    }
}
