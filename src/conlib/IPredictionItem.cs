/*
 * Declares a prediction item that exposes only its text.
 */
namespace conlib
{
    public interface IPredictionItem
    {
        string Text { get; }
    }
}
