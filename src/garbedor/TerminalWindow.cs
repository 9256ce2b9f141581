/*
 * Shows a scrollable view of a MemoryTextTerminal, starting at the line index _StartLine. The
 * terminal's screen-updated event auto-scrolls to the newest output unless the user has paged
 * manually, which sets _LockScroll. StartNewBlock records the line where each command's output
 * starts as a bookmark; Ctrl+PageUp and Ctrl+PageDown jump between those bookmarks, PageUp and
 * PageDown move by one window height, and Ctrl+Home and Ctrl+End jump to the top or bottom.
 * Painting holds the terminal object's monitor while it reads lines and the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using conlib;
using System.Diagnostics;
using System.Threading;

namespace garbedor
{
    class TerminalWindow: Window
    {
        int _StartLine;
        bool _LockScroll;
        bool _DisplayEOF = true;
        /// <summary>
        /// Line indexes where command blocks start, appended in the order commands run.
        /// </summary>
        List<int> _Bookmarks = new List<int>();
        bool _ShowCaret;
        MemoryTextTerminal _TextTerm;
        
        public TerminalWindow(IWindowManager wm, SmallRect rect, MemoryTextTerminal term) : base(wm, rect)
        {
            _TextTerm = term;
            _TextTerm.OnScreenUpdated += TextTerm_OnScreenUpdated;
        }

        /// <summary>
        /// Indicate that a new script was executed, resume auto-scroll
        /// </summary>
        public void StartNewBlock()
        {
            ScrollToEnd();
            // Scrolls to the end before recording LineCount, the index the next output line will
            // take, so the bookmark marks the first line of the new block.
            _Bookmarks.Add(_TextTerm.LineCount);
            _LockScroll = false;
        }

        public bool DisplayEOF
        {
            get { return _DisplayEOF; }
            set { _DisplayEOF = value; }
        }

        public override void OnPaint(RenderContext ctx)
        {
            ctx.PushState();
            ctx.SetDrawRect(_rcWindow);

            CharInfo[] content;
            bool hasLock = false;
            try
            {
                // Holding the terminal's monitor means the cursor and lines read below come from
                // one consistent state for any writer that locks the same object.
                Monitor.Enter(_TextTerm, ref hasLock);

                // auto-scrolling if cursor went outside the view
                if (_TextTerm.CursorPos.Y < _StartLine)
                {
                    Trace.WriteLine(string.Format("TerminalWindow: Auto scroll to {0}", _TextTerm.CursorPos.Y));
                    _StartLine = _TextTerm.CursorPos.Y;
                }

                for (int i = 0; i < _rcWindow.H; i++)
                {
                    // Row i of the window shows terminal line _StartLine + i; the first missing
                    // line ends the loop, optionally drawing an <<EOF>> marker in that row.
                    content = _TextTerm.GetLineByIndex(_StartLine + i);
                    if (content != null)
                    {
                        ctx.CopyRow(i, content);
                    }
                    else
                    {
                        if (_DisplayEOF == false)
                        {
                            break;
                        }
                        var view = TextLayoutFactory.Create("<<EOF>>", (x) => { return StockObjects.EOLText; }, 0, 0, this._rcClient.W, 1);
                        view.Draw(ctx, new Coord(0, (short)i));
                        break;
                    }
                }

                if (_ShowCaret)
                {
                    ctx.CursorPos = new Coord(_TextTerm.CursorPos.X, (short)(_TextTerm.CursorPos.Y - _StartLine));
                }
            }
            finally
            {
                if (hasLock)
                {
                    Monitor.Exit(_TextTerm);
                }
            }


            ctx.PopState();
        }

        public override bool OnKey(ConsoleKeyInfo keyRecord)
        {
            if (keyRecord.Modifiers.HasFlag(ConsoleModifiers.Control) &&
                keyRecord.Key == ConsoleKey.PageUp)
            {
                var curBookmark = _Bookmarks.FindLastIndex((line) => line < _StartLine);
                if (curBookmark == -1 || curBookmark == 0)
                {
                    _StartLine = 0;
                }
                else
                {
                    _StartLine = _Bookmarks[curBookmark - 1];
                }

                _LockScroll = false;
            }
            else if (keyRecord.Modifiers.HasFlag(ConsoleModifiers.Control) &&
                keyRecord.Key == ConsoleKey.PageDown)
            {
                var curBookmark = _Bookmarks.FindIndex((line) => line > _StartLine);

                if (curBookmark == -1 || curBookmark + 1 == _Bookmarks.Count)
                {
                    // Never below 0, when content is shorter than the window.
                    _StartLine = Math.Max(0, _TextTerm.LineCount - _rcWindow.H);
                }
                else
                {
                    _StartLine = _Bookmarks[curBookmark];
                }
                _LockScroll = false;
            }
            else if (keyRecord.Key == ConsoleKey.PageDown)
            {
                // Pages down without passing the last full page: with 100 lines, a 20-row window
                // and _StartLine 70, the result is min(80, 90) = 80.
                _StartLine = Math.Min(Math.Max(_TextTerm.LineCount - _rcWindow.H, 0), _StartLine + _rcWindow.H);
                // Manual paging locks the view, so new output no longer pulls it to the end until
                // a bookmark jump, Ctrl+Home, Ctrl+End or a new block clears the lock.
                _LockScroll = true;
            }
            else if (keyRecord.Key == ConsoleKey.PageUp)
            {
                _StartLine = Math.Max(0, _StartLine - _rcWindow.H);
                _LockScroll = true;
            }

                ///////////////////////////////////////////////////////////////////////////////////////
                // Scroll all the way to first line index
            else if (keyRecord.Modifiers.HasFlag(ConsoleModifiers.Control) &&
                keyRecord.Key == ConsoleKey.Home)
            {
                _StartLine = 0;
                _LockScroll = false;
            }

            ///////////////////////////////////////////////////////////////////////////////////////
            // scroll down all the way to last line 
            else if (keyRecord.Modifiers.HasFlag(ConsoleModifiers.Control) &&
                keyRecord.Key == ConsoleKey.End)
            {
                ScrollToEnd();
                _LockScroll = false;
            }
            else
            {
                return false;
            }

            Repaint();
            return true;
        }

        void TextTerm_OnScreenUpdated()
        {
            if (_LockScroll) return;

            // auto-scroll if content is outside the window.
            if (_StartLine + _rcWindow.H <= _TextTerm.LineCount)
            {
                // Moves the view so its bottom row is index LineCount, one past the last line: 50
                // lines in a 20-row window give _StartLine 31.
                _StartLine = (_TextTerm.LineCount - _rcWindow.H) + 1;
            }

            Repaint();
        }


        public bool ShowCaret
        {
            get { return _ShowCaret; }
            set { _ShowCaret = value; }
        }

        private void ScrollToEnd()
        {
            // Uses the same one-past-the-end bottom row as auto-scroll, with 0 as the floor when
            // the content is shorter than the window.
            _StartLine = Math.Max(0, _TextTerm.LineCount - _rcWindow.H + 1);
        }
    }
}
