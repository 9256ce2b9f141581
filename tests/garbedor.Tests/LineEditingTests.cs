using System;
using conlib;
using Xunit;

namespace garbedor.Tests
{
    public class LineEditingTests
    {
        [Fact]
        public void SelectionIsCopiedPastedAndUndone()
        {
            var edit = new EditWindow(new TestWindowManager(), new SmallRect(0, 0, 80, 5)) { ShowPrediction = false };
            foreach (var c in "abc def")
                edit.OnKey(TestHost.Key(0, c: c));

            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.RightArrow, shift: true));
            edit.OnKey(TestHost.Key(ConsoleKey.RightArrow, shift: true));
            edit.OnKey(TestHost.Key(ConsoleKey.Y, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.V, control: true));
            Assert.Equal("deabc def", edit.DisplayText);

            edit.OnKey(TestHost.Key(ConsoleKey.Z, control: true));
            Assert.Equal("abc def", edit.DisplayText);

            edit.OnKey(TestHost.Key(ConsoleKey.Delete));
            edit.OnKey(TestHost.Key(ConsoleKey.Backspace));
            Assert.Equal("bc def", edit.DisplayText);
        }
    }
}
