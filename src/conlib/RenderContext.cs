/*
 * Composes a band of screen rows in an off-screen CharInfo buffer and sends it to the console in
 * one call. _rcDraw holds the current origin and clip. It starts with Top at -top so that callers
 * can use screen rows, and SetDrawRect nests a child rectangle inside it between PushState and
 * PopState. Drawing methods shift their coordinates by that origin before indexing the buffer,
 * which is stored row by row at _Width cells per row. LockRow and WriteChar let a text layout draw
 * one row at a time, and WriteConsole writes the finished buffer to the rows starting at _Top.
 */
namespace conlib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32.SafeHandles;

    public class RenderContext : ITextRenderTarget
    {
        Stack<SmallRect> _StateStack = new Stack<SmallRect>();
        Coord _CursorPos;

        ScreenBuffer _Screen;
        
        CharInfo[]   _Buffer;
        int          _Top;
        int          _Width;
        int          _Height;
        SmallRect    _rcDraw;
        /// <summary>
        /// -1 means no row is locked, and WriteChar refuses to draw in that state.
        /// </summary>
        int          _LockedRow = -1;
        public RenderContext(ScreenBuffer screen, int top, int height, int width)
        {
            _Screen = screen;
            _Top = top;
            _Height = height;
            _Width = width;

            // With Top at -top, screen row top maps to buffer row 0. For example, top 10 puts
            // screen row 12 in buffer row 2.
            _rcDraw = new SmallRect { Left = 0, Top = (short)-top, W = (short)_Width, H = (short)_Height };
            _Buffer = new CharInfo[_Width * _Height];
        }

        /// <summary>
        /// pattern needs eight entries, going clockwise from the top-left corner: 0 top-left, 1 top
        /// edge, 2 top-right, 3 right edge, 4 bottom-right, 5 bottom edge, 6 bottom-left, 7 left
        /// edge. The shifted rectangle must lie inside the buffer, because the offsets are used as
        /// computed.
        /// </summary>
        public void DrawRect(char[] pattern, SmallRect rect, short attr)
        {
            rect.Shift(_rcDraw.Left, _rcDraw.Top);

            int offsetBegin;
            int offsetEnd;

            int LongEdge;
            int LongInc;

            offsetBegin = BufferOffset(rect.Left, rect.Top);
            _Buffer[offsetBegin].Char.UnicodeChar = pattern[0];
            _Buffer[offsetBegin].Attributes = attr;

            offsetBegin = BufferOffset(rect.Right - 1, rect.Top);
            _Buffer[offsetBegin].Char.UnicodeChar = pattern[2];
            _Buffer[offsetBegin].Attributes = attr;

            offsetBegin = BufferOffset(rect.Right - 1, rect.Bottom - 1);
            _Buffer[offsetBegin].Char.UnicodeChar = pattern[4];
            _Buffer[offsetBegin].Attributes = attr;

            offsetBegin = BufferOffset(rect.Left, rect.Bottom - 1);
            _Buffer[offsetBegin].Char.UnicodeChar = pattern[6];
            _Buffer[offsetBegin].Attributes = attr;

            LongEdge = rect.W;
            offsetBegin = BufferOffset(rect.Left + 1, rect.Top);
            offsetEnd = BufferOffset(rect.Left + 1, rect.Bottom - 1);
            LongInc = 1;
            // Fills the W-2 cells between the corners on the top and bottom rows.
            for (int i = 2; i < LongEdge; i++)
            {
                _Buffer[offsetBegin].Char.UnicodeChar = pattern[1];
                _Buffer[offsetBegin].Attributes = attr;
                _Buffer[offsetEnd].Char.UnicodeChar = pattern[5];
                _Buffer[offsetEnd].Attributes = attr;
                offsetBegin += LongInc;
                offsetEnd += LongInc;
            }
            LongEdge = rect.H;
            offsetBegin = BufferOffset(rect.Left, rect.Top + 1);
            offsetEnd = BufferOffset(rect.Right - 1, rect.Top + 1);
            LongInc = _Width;
            // Does the same for the H-2 cells between the corners on the left and right columns,
            // stepping one full row per cell.
            for (int i = 2; i < LongEdge; i++)
            {
                _Buffer[offsetBegin].Char.UnicodeChar = pattern[7];
                _Buffer[offsetBegin].Attributes = attr;
                _Buffer[offsetEnd].Char.UnicodeChar = pattern[3];
                _Buffer[offsetEnd].Attributes = attr;
                offsetBegin += LongInc;
                offsetEnd += LongInc;
            }
        }

        /// <summary>
        /// Draws only horizontal or vertical lines, from 'from' up to but not including 'to', all
        /// with pattern[0]. A diagonal request is ignored, and a 'to' that lies before 'from' draws
        /// nothing. For example, (2,1) to (6,1) fills columns 2 to 5 of row 1.
        /// </summary>
        public void DrawLine(string pattern, Coord from, Coord to, short attr)
        {
            from.Shift(_rcDraw.Left,_rcDraw.Top);
            to.Shift(_rcDraw.Left,_rcDraw.Top);
            if (from.X != to.X && from.Y != to.Y)
            {
                return;
            }
            var bufOffsetCur = BufferOffset(from.X, from.Y);
            int LongInc;
            int LongEdge;
            if (from.X == to.X)
            {
                LongInc = _Width;
                LongEdge = to.Y - from.Y;
            }
            else
            {
                LongInc = 1;
                LongEdge = to.X - from.X;
            }
            for (int i = 0; i < LongEdge; i++)
            {
                _Buffer[bufOffsetCur + i * LongInc].Char.UnicodeChar = pattern[0];
                _Buffer[bufOffsetCur + i * LongInc].Attributes = attr;
            }
        }

        /// <summary>
        /// Clipped at the bottom and right of the buffer, but not at the top or left. Cells get
        /// character '\0' and the given attribute.
        /// </summary>
        public void FillRect(SmallRect rect, short attr)
        {
            rect.Shift(_rcDraw.Left, _rcDraw.Top);
            for (var y = rect.Top; y < rect.Bottom && y < _Height; y++)
            {
                var offsetCur = BufferOffset(rect.Left, y);
                var xEnd = rect.Right;
                var xCur = rect.Left;
                while (xCur < xEnd && xCur < _Width)
                {
                    _Buffer[offsetCur].Char.UnicodeChar = '\0';
                    _Buffer[offsetCur].Attributes = attr;
                    xCur++;
                    offsetCur++;
                }
            }
        }

        /// <summary>
        /// Shifts the row by the Top of the draw origin but not by its Left, and copies at most one
        /// buffer row.
        /// </summary>
        public void CopyRow(int y, CharInfo[] src)
        {
            y += _rcDraw.Top;
            var cnt = Math.Min(src.Length, _Width);
            Array.Copy(src, 0, _Buffer, y * _Width, cnt);
        }

        public Coord CursorPos
        {
            get
            {
                return _CursorPos;
            }
            set
            {
                lock (this)
                {
                    _CursorPos = new Coord((short)(value.X + _rcDraw.Left), (short)(value.Y + _rcDraw.Top));
                }
            }
        }
        /// <summary>
        /// Steps offset cells forward from start, wrapping at the buffer width. With width 80,
        /// start (70,2) and offset 15, t is 85, giving (5,3).
        /// </summary>
        public Coord CoordFromOffset(Coord start, int offset)
        {
            Coord ret = new Coord();
            var t = start.X + offset;
            ret.X = (short)(t % _Width);
            ret.Y = (short)(start.Y + t / _Width);
            return ret;
        }
        private int BufferOffset(int x, int y)
        {
            return y * _Width + x;
        }
        /// <summary>
        /// Unlike CopyRow, y here is a raw buffer row with no draw-origin offset.
        /// </summary>
        internal void WriteRow(int y, CharInfo[] src)
        {
            var cnt = Math.Min(src.Length, _Width);
            Array.Copy(src, 0, _Buffer, y * _Width, cnt);
        }
        /// <summary>
        /// src must hold at least _Width cells.
        /// </summary>
        internal void ReadRow(int y, CharInfo[] src)
        {
            Array.Copy(_Buffer, y * _Width, src, 0, _Width);
        }

        public void WriteConsole(SafeFileHandle con)
        {
            Console.WriteOutput(con, _Buffer, new Coord((short)_Width, (short)_Height), new Coord(0, 0), new SmallRect(0, (short)_Top, (short)_Width, (short)_Height));
        }

        public void PushState()
        {
            _StateStack.Push(_rcDraw);
        }

        public void PopState()
        {
            _rcDraw = _StateStack.Pop();
        }

        /// <summary>
        /// Nests rc inside the current rectangle. Left and Top are added, Right is clipped to the
        /// buffer width, and H is taken as given. Call PushState first so that PopState can restore
        /// the outer rectangle.
        /// </summary>
        public void SetDrawRect(SmallRect rc)
        {
            _rcDraw = new SmallRect
            {
                Left = (short)(_rcDraw.Left + rc.Left),
                Top = (short)(_rcDraw.Top + rc.Top),
                Right = (short)Math.Min(_rcDraw.Left + rc.Left + rc.W, _Width),
                H = rc.H
            };
        }
        public int Top
        {
            get { return _Top; }
        }


        /// <summary>
        /// The row is shifted by the Top of the draw origin here, once, so WriteChar only has to
        /// add Left.
        /// </summary>
        public void LockRow(int y)
        {
            _LockedRow = y + _rcDraw.Top;
        }

        public void UnlockRow()
        {
            _LockedRow = -1;
        }

        public void WriteChar(int x, char c, short attr)
        {
            if (_LockedRow == -1)
            {
                throw new System.InvalidOperationException();
            }
            // Cells past the buffer width are dropped. The clip is the buffer edge, not the Right
            // of the draw rectangle.
            x += _rcDraw.Left;
            if (x >= _Width)
            {
                return;
            }
            _Buffer[BufferOffset(x, _LockedRow)].Char.UnicodeChar = c;
            _Buffer[BufferOffset(x, _LockedRow)].Attributes = attr;
        }
    }
}
