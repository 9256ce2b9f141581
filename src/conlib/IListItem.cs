/*
 * Declares a list entry with display text and a settable selection flag.
 */
namespace conlib
{
    public interface IListItem
    {
        string Text { get; }
        bool Selected { get; set; }
    }
}
