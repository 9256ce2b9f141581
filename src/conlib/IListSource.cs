/*
 * Declares a list source that fetches items by index and builds bounded layouts.
 */
namespace conlib
{
    public interface IListSource
    {
        IListItem GetItem(int idx);
        ITextLayout CreateLayout(IListItem item, bool cursor, int boundWidth, int boundHeight);
    }
}
