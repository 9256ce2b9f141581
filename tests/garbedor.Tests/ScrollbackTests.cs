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
            var window = new TerminalWindow(new TestWindowManager(), new SmallRect(0, 0, 40, 10), term);
            for (int i = 0; i < 60; i++)
            {
                // Three command blocks, at lines 0, 20 and 40.
                if (i % 20 == 0)
                    window.StartNewBlock();
                term.WriteLine("line " + i);
            }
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
    }
}
