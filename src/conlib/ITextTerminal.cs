/*
 * Declares a text terminal with a settable cursor and color and a width. It offers clearing and
 * writing with or without an attribute, a render target, and its text as a string.
 */
namespace conlib
{
    public interface ITextTerminal
    {
        Coord CursorPos { get; set; }
        short TextColor { get; set; }
        int Width { get; }

        void Clear();
        void Clear(char c, short attr);
        void ClearRange(Coord start, Coord end);
        void Write(string s);
        void Write(short attr, string s);
        void WriteLine(string s);
        void WriteLine(short attr, string s);
        void WriteChar(char c);

        ITextRenderTarget GetRenderTarget();
        string ToString();
    }
}
