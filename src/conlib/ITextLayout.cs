/*
 * Declares a text layout that reports character positions, measures itself and draws onto a render
 * target.
 */
namespace conlib
{
    public interface ITextLayout
    {
        Coord GetCharPosition(int idx);
        Coord Measure();
        Coord Draw(ITextRenderTarget target, Coord c);
        Coord Draw(ITextRenderTarget target);
    }
}
