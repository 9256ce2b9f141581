/*
 * Keeps a saved copy of a band of console rows, the work area, so that renders can start from that
 * background and later restore it. StartRender seeds a RenderContext with the saved rows, and
 * callers then draw into it. EndRender copies the context to the console buffer, can adopt the
 * result as the new background, and places the cursor relative to the area top. SetWorkArea moves
 * the band and writes saved rows back to the screen. SmallRect is a short-based rectangle whose
 * Right and Bottom are Left plus width and Top plus height, so W and H are plain differences.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;

namespace conlib
{
    public class OverlayScreen : ScreenBuffer
    {
        private int _WorkAreaTop;
        private int _WorkAreaBottom;
        /// <summary>
        /// One full-width row per work-area line, with index 0 holding row _WorkAreaTop.
        /// </summary>
        private List<CharInfo[]> _WorkAreaBack = new List<CharInfo[]>();

        private OverlayScreen(SafeFileHandle screenBuffer)
            : base(screenBuffer)
        {
        }

        public override RenderContext StartRender(int top, int bottom)
        {
            // The context covers top..bottom at the full buffer width, and every saved row is
            // copied into it before the caller draws.
            var rctx = new RenderContext(this, top, bottom, _Csbi.dwSize.X);

            for (int i = 0; i < WorkAreaHeight; i++)
            {
                rctx.WriteRow(i, _WorkAreaBack[i]);
            }
            return rctx;
        }

        public override void EndRender(RenderContext r, bool updateBack = false)
        {
            // Without updateBack the saved rows stay as they were, so the next StartRender again
            // begins from the old background.
            r.WriteConsole(_Buffer);

            if (updateBack)
            {
                for (int i = 0; i < WorkAreaHeight; i++)
                {
                    r.ReadRow(i, _WorkAreaBack[i]);
                }
            }
            // Cursor positions in the context count from the work area, so adding _WorkAreaTop
            // turns them into buffer rows: context row 2 with the area at 10 gives row 12.
            Console.SetCursorPosition(_Buffer, new Coord { X = r.CursorPos.X, Y = (short)(r.CursorPos.Y + _WorkAreaTop) });
        }

        private void SetWorkArea(int areaTop, int areaBottom)
        {
            // An unchanged band keeps its saved rows as they are.
            if (areaTop == _WorkAreaTop && areaBottom == _WorkAreaBottom)
                return;

            // Rows shared with the old band reuse their saved copies, and the rest are read from
            // the screen. Example: old 10..15 and new 12..20 reuse saved indices 2..4 for rows
            // 12..14 and read rows 15..19.
            List<CharInfo[]> newBack = new List<CharInfo[]>(areaBottom - areaTop);

            for (int i = areaTop; i < areaBottom; i++)
            {
                if (i >= _WorkAreaTop && i < _WorkAreaBottom)
                {
                    newBack.Add(_WorkAreaBack[i - _WorkAreaTop]);
                }
                else
                {
                    newBack.Add(ReadRow(i));
                }
            }

            // The new band is read before the old rows are written back, so every row of the old
            // band is restored on screen from its saved copy, including rows that stay in the
            // band.
            for (int i = 0; i < _WorkAreaBack.Capacity; i++)
            {
                if (_WorkAreaBack[i] != null)
                    WriteRow(_WorkAreaTop + i, _WorkAreaBack[i]);
            }

            _WorkAreaTop = areaTop;
            _WorkAreaBottom = areaBottom;
            _WorkAreaBack = newBack;
        }

        private CharInfo[] ReadRow(int posY)
        {
            CharInfo[] line = new CharInfo[_Csbi.dwSize.X];
            // W and H are set after Left and Top because their setters add to those fields. One
            // full-width row at posY is copied into line, starting at its first cell.
            Console.ReadOutput(_Buffer,
                line,
                new Coord(_Csbi.dwSize.X, 1),
                new Coord(0, 0),
                new SmallRect { Left = 0, Top = (short)posY, W = _Csbi.dwSize.X, H = 1 });
            return line;
        }

        private void WriteRow(int posY, CharInfo[] line)
        {
            Console.WriteOutput(_Buffer,
                line,
                new Coord(_Csbi.dwSize.X, 1),
                new Coord(0, 0),
                new SmallRect { Left = 0, Top = (short)posY, W = _Csbi.dwSize.X, H = 1 });
        }

        public int WorkAreaWidth
        {
            get
            {
                return _Csbi.dwSize.X;
            }
        }
        public int WorkAreaHeight
        {
            get
            {
                return _WorkAreaBottom - _WorkAreaTop;
            }
        }

        public int WorkAreaTop { get { return _WorkAreaTop; } }
        public int WorkAreaBottom { get { return _WorkAreaBottom; } }
    }

    public struct SmallRect
    {
        public short Left;
        public short Top;
        public short Right;
        public short Bottom;

        /// <summary>
        /// Right and Bottom come from adding the size, so left 2 with width 5 gives Right 7 and W
        /// 5.
        /// </summary>
        public SmallRect(short left, short top, short w, short h)
        {
            Left = left;
            Top = top;
            Right = (short)(left + w);
            Bottom = (short)(top + h);
        }

        public short W
        {
            get { return (short)(Right - Left); }
            set { Right = (short)(Left + value); }
        }
        public short H
        {
            get { return (short)(Bottom - Top); }
            set { Bottom = (short)(Top + value); }
        }

        /// <summary>
        /// Moves to the absolute x, y and keeps the size: Left 2, Top 3 moved to 5, 5 shifts by 3
        /// and 2.
        /// </summary>
        public void Move(short x, short y)
        {
            short dx = (short)(x - Left);
            short dy = (short)(y - Top);
            this.Left += dx;
            this.Right += dx;
            this.Top += dy;
            this.Bottom += dy;
        }

        public void Resize(short w, short h)
        {
            this.Right = (short)(Left + w);
            this.Bottom = (short)(Top + h);
        }

        public void Shift(short dx, short dy)
        {
            this.Left += dx;
            this.Right += dx;
            this.Top += dy;
            this.Bottom += dy;
        }

        /// <summary>
        /// Intersects with rcClip. When the two don't overlap, Right can fall below Left, which
        /// makes W negative.
        /// </summary>
        public void Clip(SmallRect rcClip)
        {
            this.Left = Math.Max(this.Left, rcClip.Left);
            this.Top = Math.Max(this.Top, rcClip.Top);
            this.Right = Math.Min(this.Right, rcClip.Right);
            this.Bottom = Math.Min(this.Bottom, rcClip.Bottom);
        }
    }
}
