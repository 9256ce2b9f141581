/*
 * Presents a swappable text terminal to PowerShell as its raw UI. The colour properties unpack and
 * repack the terminal's single attribute value, with the foreground in the low four bits and the
 * background in the next four. Cursor position and sizes come from the terminal's cursor and
 * width. The remaining members throw NotImplementedException, including the keyboard, window and
 * buffer-cell ones.
 */
using System;
using System.Management.Automation.Host;
using conlib;
using s = conlib.StockObjects;

namespace garbedor
{
    /// <summary>
    /// Raw UI over the terminal that ZUI currently writes to. Sizes and positions are in character
    /// cells of that terminal; colours are its TextColor in StockObjects.Attr's layout. A text
    /// terminal has no keyboard, window or cell buffer of its own, so those members are not
    /// implemented.
    /// </summary>
    class ZRawUI : PSHostRawUserInterface
    {
        /// <summary>
        /// Read on every call, so replacing it through TextTerm redirects all later colour, cursor
        /// and size calls.
        /// </summary>
        private ITextTerminal _TextTerm;
        private string _WindowTitle = "";

        public ZRawUI(ITextTerminal textTerm)
        {
            _TextTerm = textTerm;
        }

        public ITextTerminal TextTerm
        {
            get { return _TextTerm; }
            set { _TextTerm = value; }
        }

        public override ConsoleColor ForegroundColor
        {
            // With TextColor 0x1F the low nibble is 0xF, White, and the background getter gives 1,
            // DarkBlue. The setter passes the current background back in, so only the foreground
            // changes.
            get { return (ConsoleColor)(_TextTerm.TextColor & 0xF); }
            set { _TextTerm.TextColor = s.Attr(value, BackgroundColor); }
        }

        public override ConsoleColor BackgroundColor
        {
            get { return (ConsoleColor)((_TextTerm.TextColor >> 4) & 0xF); }
            // Passes the current ForegroundColor back in, so only the background half changes.
            set { _TextTerm.TextColor = s.Attr(ForegroundColor, value); }
        }

        /// <summary>
        /// The terminal's width, and the rows written so far; formatting reads the width.
        /// </summary>
        public override Size BufferSize
        {
            // Height is the cursor row plus one: with the cursor on row 9 it reports 10 rows.
            get { return new Size(_TextTerm.Width, _TextTerm.CursorPos.Y + 1); }
            set { throw new NotImplementedException(); }
        }

        public override Coordinates CursorPosition
        {
            get { return new Coordinates(_TextTerm.CursorPos.X, _TextTerm.CursorPos.Y); }
            // The setter narrows both values to short for conlib's Coord.
            set { _TextTerm.CursorPos = new Coord((short)value.X, (short)value.Y); }
        }

        public override int CursorSize
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public override bool KeyAvailable
        {
            get { throw new NotImplementedException(); }
        }

        public override Size MaxPhysicalWindowSize
        {
            get { throw new NotImplementedException(); }
        }

        public override Size MaxWindowSize
        {
            get { throw new NotImplementedException(); }
        }

        public override Coordinates WindowPosition
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public override Size WindowSize
        {
            // Same as BufferSize, so the window always matches the written area at the terminal's
            // width.
            get { return BufferSize; }
            set { throw new NotImplementedException(); }
        }

        public override string WindowTitle
        {
            // Stored only in this object; nothing is sent to the terminal.
            get { return _WindowTitle; }
            set { _WindowTitle = value; }
        }

        public override void FlushInputBuffer()
        {
            throw new NotImplementedException();
        }

        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            throw new NotImplementedException();
        }

        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            throw new NotImplementedException();
        }

        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
            throw new NotImplementedException();
        }

        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
            throw new NotImplementedException();
        }

        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
            throw new NotImplementedException();
        }
    }
}
