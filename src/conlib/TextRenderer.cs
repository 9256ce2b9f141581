/*
 * Lays out a string in rows that wrap at a width and an optional height, writing each character to
 * a render target. TextLayout walks the text once per request, so drawing, measuring and finding a
 * character's position all go through DrawTextWorker. Measuring and position requests run it
 * against NullTextRenderTarget, which discards the output. Each row is locked on the target before
 * it is written and unlocked when the walk leaves it.
 */
namespace conlib
{
    using System;
    using System.Linq;
    
    public class TextLayoutFactory
    {
        /// <summary>
        /// A boundHeight of -1 means there is no height limit.
        /// </summary>
        public static ITextLayout Create(string text, Func<int, short> defAttr, int posX, int posY, int boundWidth, int boundHeight = -1)
        {
            return new TextLayout(text, defAttr, posX, posY, boundWidth, boundHeight);
        }
    }

    class NullTextRenderTarget : ITextRenderTarget
    {
        public void LockRow(int y)
        {
        }
        public void UnlockRow()
        {
        }
        void ITextRenderTarget.WriteChar(int x, char c, short attr)
        {
        }
    }

    class TextLayout : ITextLayout
    {
        int _StartPosX;
        int _StartPosY;
        int _BoundWidth;
        int _BoundHeight;
        int _Width;
        int _Height;
        string _Text;
        Func<int,short> _DefAttr;
        static NullTextRenderTarget NullTarget = new NullTextRenderTarget();
        public TextLayout(string text, Func<int, short> defAttr, int posX, int posY, int boundWidth, int boundHeight)
        {
            _BoundHeight = boundHeight;
            _BoundWidth = boundWidth;
            _Text = text;
            _DefAttr = defAttr;
            _StartPosX = posX;
            _StartPosY = posY;
        }

        public Coord Measure()
        {
            return DrawTextWorker(NullTarget, new Coord(), -1);
        }
        public Coord Draw(ITextRenderTarget target, Coord pos)
        {
            return DrawTextWorker(target, pos, -1);
        }
        public Coord Draw(ITextRenderTarget target)
        {
            return DrawTextWorker(target, new Coord(), -1);
        }
        public Coord GetCharPosition(int index)
        {
            return DrawTextWorker(NullTarget, new Coord(), index);
        }

        /// <summary>
        /// The first row starts at pos.X + posX, but wrapped rows and new lines start at pos.X, and
        /// the width limit is pos.X + boundWidth. For example, with boundWidth 10, posX 7 and
        /// "abcdef" drawn at (0,0), a to c go in columns 7 to 9, d wraps to row 1 column 0, and the
        /// result is (3,1).
        /// </summary>
        private Coord DrawTextWorker(ITextRenderTarget target, Coord pos, int charIndex)
        {
            var reader = new EscapeStringReader(_Text);
            var X = pos.X + _StartPosX;
            var Y = pos.Y + _StartPosY;
            var left = pos.X + _BoundWidth;
            var bottom = _BoundHeight != -1 ? (pos.Y + _BoundHeight):-1;
            target.LockRow(Y);
            while (reader.ReadNext())
            {
                if (reader.Type == EscapeStringReader.CharType.Char)
                {
                    if (X >= left)
                    {
                        // Stops before any row that would reach pos.Y + boundHeight, so at most
                        // boundHeight rows are used. The returned position is then the one just
                        // after the last drawn character.
                        if (bottom != -1 && (Y + 1) >= bottom)
                        {
                            break;
                        }
                        target.UnlockRow();
                        Y++;
                        X = pos.X;
                        target.LockRow(Y);
                    }
                    // A non-zero attribute from the escape reader takes priority over the default.
                    target.WriteChar(X, reader.Value, reader.Attributes == 0 ? _DefAttr(reader.Index) : reader.Attributes);
                    X++;
                }
                else if (reader.Type == EscapeStringReader.CharType.NewLine)
                {
                    if (bottom != -1 && (Y + 1) >= bottom)
                    {
                        break;
                    }
                    target.UnlockRow();
                    X = pos.X;
                    Y++;
                    target.LockRow(Y);
                }

                // Checked after the character has been handled, so a position request ends the
                // walk once the character at charIndex has been processed.
                if (charIndex != -1 && reader.Index >= charIndex)
                {
                    break;
                }
            }
            target.UnlockRow();
            return new Coord((short)X, (short)Y);
        }
        
    }
}
