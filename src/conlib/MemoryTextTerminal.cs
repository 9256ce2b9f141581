/*
 * Keeps the contents of a screen in memory as a list of CharInfo rows that grows on demand, with a
 * cursor that text writes move forward. Write and WriteLine parse the string with
 * EscapeStringReader, wrap at the current width, and raise OnScreenUpdated after the lock is
 * released. WriteChar, ClearRange and the render target change cells without raising it.
 * GetRenderTarget lets a text layout draw into any row, and ToString turns the rows back into a
 * string with attribute escape sequences. The writers lock the instance, while ClearRange,
 * DiscardLines and Append do not.
 */
namespace conlib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class MemoryTextTerminal : ITextTerminal
    {
        /// <summary>
        /// Adapter for text layouts. LockRow only records the row, and each WriteChar goes to the
        /// terminal's positioned WriteChar, which throws when x reaches the width.
        /// </summary>
        class RenderTarget : ITextRenderTarget
        {
            private MemoryTextTerminal _Term;
            private int _yPos;
            public RenderTarget(MemoryTextTerminal term)
            {
                _Term = term;
            }
            public void LockRow(int y)
            {
                _yPos = y;
            }
            public void UnlockRow()
            {
            }
            public void WriteChar(int x, char c, short attr)
            {
                _Term.WriteChar(x, _yPos, c, attr);
            }
        }

        public delegate void ScreenUpdatedHandler();

        public event ScreenUpdatedHandler OnScreenUpdated;

        Coord _CursorPos = new Coord();

        int  _Width;
        int  _ScreenHeight;
        int  _StartLine;
        
        ConsoleColor _Foreground = System.Console.ForegroundColor;
        ConsoleColor _Background = System.Console.BackgroundColor;

        /// <summary>
        /// The index in this list is the terminal's absolute line. A row can be shorter than _Width
        /// if the width grew after the row was made, and GetLine widens it when it is next
        /// accessed.
        /// </summary>
        List<CharInfo[]> _Back = new List<CharInfo[]>();

        public MemoryTextTerminal(int width, int height)
        {
            _Width = width;
            _ScreenHeight = height;
        }

        /// <summary>
        /// Changes only where later writes wrap. Existing rows keep their length until GetLine
        /// widens them, and they are never shortened.
        /// </summary>
        public void SetBufferWidth(int width)
        {
            _Width = width;
        }

        public void Clear()
        {
            _Back.Clear();
            _CursorPos = new Coord();
            _StartLine = 0;
        }
        public void Clear(char c, short attr)
        {
            _Back.Clear();
            _CursorPos = new Coord();
            _StartLine = 0;
        }

        public void Write(string s)
        {
            WriteWorker(s, TextColor);
        }
        public void Write(short attrs, string s)
        {
            WriteWorker(s, attrs);
        }

        public void WriteLine(string s)
        {
            WriteWorker(s, TextColor, true);
        }
        /// <summary>
        /// Wraps before writing rather than after, so after the last column is filled the cursor
        /// rests at X equal to the width. For example, with width 80 and X at 80, the next
        /// character lands at (0, Y+1).
        /// </summary>
        public void WriteChar(char c)
        {
            lock (this)
            {
                var attrs = TextColor;
                if (_CursorPos.X >= _Width)
                {
                    _CursorPos.Y++;
                    _CursorPos.X = 0;
                }
                var lineBuf = GetLine(_CursorPos.Y);
                lineBuf[_CursorPos.X].Char.UnicodeChar = c;
                lineBuf[_CursorPos.X].Attributes = attrs;

                _CursorPos.X++;
            }
        }
        /// <summary>
        /// Writes at an absolute position without moving the cursor, and creates the row if it is
        /// missing.
        /// </summary>
        public void WriteChar(int x, int y, char c, short attrs)
        {
            lock (this)
            {
                if (x >= _Width)
                {
                    throw new InvalidOperationException();
                }
                var lineBuf = GetLine(y);
                lineBuf[x].Char.UnicodeChar = c;
                lineBuf[x].Attributes = attrs;
            }
        }

        public void WriteLine(short attrs, string s)
        {
            WriteWorker(s, attrs, true);
        }

        /// <summary>
        /// Row end.Y is included, but on that row only the columns before end.X are cleared. For
        /// example, start (5,2) and end (3,4) clear row 2 from column 5 on, all of row 3, and
        /// columns 0 to 2 of row 4. Cleared cells get character '\0' and attribute 0, and missing
        /// rows are created.
        /// </summary>
        public void ClearRange(Coord start, Coord end)
        {
            for (var Y = start.Y; Y <= end.Y; Y++)
            {
                var startX = Y == start.Y ? start.X : 0;
                var endX = Y == end.Y ? end.X : _Width;
                var lineBuf = GetLine(Y);
                // Bounded by the row's own length as well as by the width.
                endX = Math.Min(endX, lineBuf.Length);
                for (var X = startX; X < endX; X++)
                {
                    lineBuf[X].Char.UnicodeChar = '\0';
                    lineBuf[X].Attributes = 0;
                }
            }
        }

        public ITextRenderTarget GetRenderTarget()
        {
            return new RenderTarget(this);
        }

        /// <summary>
        /// Unlike the writers, this does not create rows, so any index past the last row returns
        /// null.
        /// </summary>
        public CharInfo[] GetLineByIndex(int y)
        {
            if (y >= _Back.Count)
            {
                return null;
            }
            return _Back[y];
        }

        public int LineCount { get { return _Back.Count; } }



        public Coord CursorPos
        {
            get
            {
                return _CursorPos;
            }
            // Only the setter adds _StartLine to Y. The getter returns the stored position
            // unchanged.
            set
            {
                lock (this)
                {
                    _CursorPos = new Coord(value.X, (short)(value.Y + _StartLine));
                }
            }
        }

        public int Width { get { return _Width; } }

        public short TextColor { get; set; }

        /// <summary>
        /// Drops up to n rows from the top, clamped to the row count. It moves the cursor up by the
        /// same amount so that it stays on the same text.
        /// </summary>
        public void DiscardLines(int n)
        {
            n = Math.Min(_Back.Count, n);
            _Back.RemoveRange(0, n);
            _CursorPos.Y -= (short)n;
        }

        /// <summary>
        /// Puts the cursor on the row just past the appended content and keeps its column.
        /// </summary>
        public void Append(List<CharInfo[]> content)
        {
            _Back.AddRange(content);
            _CursorPos.Y = (short)_Back.Count;
        }

        /// <summary>
        /// Works on a local copy of the cursor and stores it back at the end, all under the
        /// instance lock.
        /// </summary>
        private void WriteWorker(string s, short attrs, bool nextLine = false)
        {
            lock (this)
            {
                var reader = new EscapeStringReader(s);
                var curPos = _CursorPos;
                var curLine = curPos.Y;
                var xBegin  = curPos.X;
                var X = xBegin;
                var lineBuf = GetLine(curLine);

                while (!reader.IsEnd)
                {
                    reader.ReadNext();
                    switch (reader.Type)
                    {
                        case EscapeStringReader.CharType.Char:
                            // Wrapping is lazy. A character that fills the last column leaves X at
                            // the width, and the move to the next row happens only when another
                            // character follows.
                            if (X >= _Width)
                            {
                                curLine++;
                                lineBuf = GetLine(curLine);
                                xBegin = X = 0;
                            }
                            lineBuf[X].Char.UnicodeChar = reader.Value;
                            lineBuf[X].Attributes = attrs;
                            X++;
                            break;

                        case EscapeStringReader.CharType.NewLine:
                            curLine++;
                            lineBuf = GetLine(curLine);
                            xBegin = X = 0;
                            break;
                        // Carriage returns, tabs and escapes produce no output here.
                        case EscapeStringReader.CharType.CarriageReturn:
                            break;
                        case EscapeStringReader.CharType.Tab:
                            break;
                        case EscapeStringReader.CharType.Escape:
                            break;
                    }
                }
                // A row filled exactly to the width puts the cursor at the start of the next row.
                // The X != xBegin check skips this when nothing was written on the row where X
                // started.
                if (X != xBegin && X >= _Width)
                {
                    curLine++;
                    xBegin = X = 0;
                }
                // WriteLine then moves one row further. Text that exactly fills its row therefore
                // leaves the cursor two rows below that row.
                if (nextLine)
                {
                    X = 0;
                    curLine++;
                }
                _CursorPos = new Coord((short)X, (short)curLine);
            }
            if (OnScreenUpdated != null)
            {
                OnScreenUpdated();
            }
        }
        /// <summary>
        /// Output stops at the first row that holds only spaces or '\0', even if later rows contain
        /// text. Each row is cut after its last visible character, and rows are joined by '\n'.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            short priorColor = StockObjects.NormalText;
            // Set after the first printed row, so the separator goes before every later row.
            bool first = false;
            foreach (var row in _Back)
            {
                var right = ArrayExt.FindLastIndex(row, x => x.Char.UnicodeChar != ' ' && x.Char.UnicodeChar != '\0');
                if (right == -1)
                {
                    break;
                }
                if (first)
                {
                    sb.Append('\n');
                }
                for (int idx = 0; idx <= right; idx++)
                {
                    // An escape sequence carrying the numeric attribute is emitted only when the
                    // attribute changes. Tracking starts from NormalText, so text in that
                    // attribute carries no sequence.
                    if (row[idx].Attributes != priorColor)
                    {
                        priorColor = row[idx].Attributes;
                        sb.AppendFormat("\x001B[ {0} m", priorColor);
                    }
                    sb.Append(row[idx].Char.UnicodeChar);
                }
                first = true;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Grows the list with blank rows at the current width, up to and including row y. Row y
        /// is widened if it was made before the width grew, so writes up to the width fit.
        /// </summary>
        private CharInfo[] GetLine(int y)
        {
            while (y >= _Back.Count)
            {
                _Back.Add(new CharInfo[_Width]);
            }
            if (_Back[y].Length < _Width)
            {
                var row = _Back[y];
                Array.Resize(ref row, _Width);
                _Back[y] = row;
            }
            return _Back[y];
        }

    }
}
