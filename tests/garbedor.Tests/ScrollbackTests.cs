/*
 * Checks three conlib behaviours. A terminal window moves its view by pages and by command blocks.
 * A screen buffer gives back rendered rows, including rows that were never written. A memory
 * terminal lets the current row grow to a new width.
 */
using System;
using System.Linq;
using conlib;
using Xunit;

namespace garbedor.Tests
{
    public class ScrollbackTests
    {
        [Fact]
        public void PagesAndCommandBlocksMoveTheView()
        {
            var term = new MemoryTextTerminal(40, 1000);
            // The window is 10 rows high, so one page is 10 lines.
            var window = new TerminalWindow(new TestWindowManager(), new SmallRect(0, 0, 40, 10), term);
            for (int i = 0; i < 60; i++)
            {
                // Three command blocks, at lines 0, 20 and 40.
                if (i % 20 == 0)
                    window.StartNewBlock();
                term.WriteLine("line " + i);
            }
            // Sends one key, paints the window into a fresh 10-by-40 context and returns row 0's
            // text with trailing nulls removed, which is the line at the top of the view.
            Func<ConsoleKey, bool, string> top = (key, control) =>
            {
                window.OnKey(TestHost.Key(key, control: control));
                var ctx = new RenderContext(null, 0, 10, 40);
                window.OnPaint(ctx);
                var row = new CharInfo[40];
                ctx.ReadRow(0, row);
                return new string(row.Select(c => c.Char.UnicodeChar).ToArray()).TrimEnd('\0');
            };

            Assert.Equal("line 0", top(ConsoleKey.Home, true));
            Assert.Equal("line 10", top(ConsoleKey.PageDown, false));
            Assert.Equal("line 0", top(ConsoleKey.PageUp, false));
            Assert.Equal("line 20", top(ConsoleKey.PageDown, true));
            Assert.Equal("line 51", top(ConsoleKey.End, true));
        }

        static string Text(CharInfo[] row)
        {
            return new string(row.Select(c => c.Char.UnicodeChar).ToArray()).TrimEnd('\0', ' ');
        }

        [Fact]
        public void ANativeProgramsScreenComesBackRowByRow()
        {
            var screen = new ScreenBuffer(20, 10);
            var ctx = screen.StartRender(0, 10);
            foreach (var (y, text) in new[] { (0, "a"), (2, "b") })
                ctx.CopyRow(y, text.Select(c => new CharInfo { Char = { UnicodeChar = c } }).Concat(new CharInfo[19]).ToArray());
            screen.EndRender(ctx);

            // The uncopied row 1 comes back as an empty string.
            Assert.Equal(new[] { "a", "", "b" }, screen.ReadContent().Select(Text));
        }

        [Fact]
        public void AfterTheTerminalWidensTheCurrentRowTakesTheNewWidth()
        {
            var term = new MemoryTextTerminal(10, 100);
            term.Write("abc");
            term.SetBufferWidth(20);
            // These 13 characters follow "abc" for 16 in all, which fits in 20; at the old width
            // of 10 the row would have filled after "0123456".
            term.Write("0123456789xyz");

            Assert.Equal("abc0123456789xyz", Text(term.GetLineByIndex(0)));
        }
    }
}
