/*
 * Edits single lines in an EditWindow with prediction turned off, typing through Type and then
 * sending cursor, selection, clipboard and undo keys. Each test checks DisplayText or the painted
 * attributes. Ctrl+Y and Ctrl+Insert copy the selection, Ctrl+X cuts it, Ctrl+V pastes at the
 * cursor and Ctrl+Z undoes.
 */
using System;
using System.Linq;
using conlib;
using Xunit;

namespace garbedor.Tests
{
    public class LineEditingTests
    {
        static EditWindow Type(string text)
        {
            var edit = new EditWindow(new TestWindowManager(), new SmallRect(0, 0, 80, 5)) { ShowPrediction = false };
            foreach (var c in text)
                edit.OnKey(TestHost.Key(0, c: c));
            return edit;
        }

        [Fact]
        public void WordSelectionTakesWhatTheCursorPassesOverAndDeleteRemovesAllOfIt()
        {
            var edit = Type("abc def");
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.RightArrow, shift: true, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.Y, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.V, control: true));
            // Ctrl+Left from the end lands on "def", Shift+Ctrl+Right selects it to the end, and
            // pasting there doubles it.
            Assert.Equal("abc defdef", edit.DisplayText);

            edit = Type("abc def ghi");
            for (int i = 0; i < 3; i++)
                edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow));
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, shift: true, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.Insert, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.RightArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.RightArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.V, control: true));
            // Three Left presses put the cursor at 8, before ghi. Shift+Ctrl+Left then selects
            // "def " from 4 to 8, which is pasted at the end.
            Assert.Equal("abc def ghidef ", edit.DisplayText);

            edit = Type("abcdef");
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, shift: true));
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, shift: true));
            edit.OnKey(TestHost.Key(ConsoleKey.Delete));
            // Two Shift+Left presses select "ef", and Delete removes both characters, not one.
            Assert.Equal("abcd", edit.DisplayText);

            edit = Type("abc def");
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.RightArrow, shift: true, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.Delete));
            edit.OnKey(TestHost.Key(0, c: 'x'));
            // The x typed after deleting the selection goes where "def" was.
            Assert.Equal("abc x", edit.DisplayText);
        }

        [Fact]
        public void CtrlXCutsTheSelection()
        {
            var edit = Type("abc def");
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, shift: true, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.X, control: true));
            // Shift+Ctrl+Left from the end selects "def"; Ctrl+X removes it and Ctrl+V puts it
            // back.
            Assert.Equal("abc ", edit.DisplayText);
            edit.OnKey(TestHost.Key(ConsoleKey.V, control: true));
            Assert.Equal("abc def", edit.DisplayText);
        }

        [Fact]
        public void SelectionIsCopiedPastedAndUndone()
        {
            var edit = Type("abc def");
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.RightArrow, shift: true));
            edit.OnKey(TestHost.Key(ConsoleKey.RightArrow, shift: true));
            edit.OnKey(TestHost.Key(ConsoleKey.Y, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.V, control: true));
            // The cursor goes to 4, Shift+Right twice selects "de", two Ctrl+Left presses reach 0,
            // and pasting there gives "deabc def".
            Assert.Equal("deabc def", edit.DisplayText);

            edit.OnKey(TestHost.Key(ConsoleKey.Z, control: true));
            Assert.Equal("abc def", edit.DisplayText);

            edit.OnKey(TestHost.Key(ConsoleKey.Delete));
            edit.OnKey(TestHost.Key(ConsoleKey.Backspace));
            // From the start of the line Delete removes 'a' and Backspace has nothing before it,
            // leaving "bc def".
            Assert.Equal("bc def", edit.DisplayText);

            edit = Type("abc");
            edit.OnKey(TestHost.Key(ConsoleKey.V, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, shift: true));
            edit.OnKey(TestHost.Key(ConsoleKey.LeftArrow, shift: true));
            edit.OnKey(TestHost.Key(ConsoleKey.Z, control: true));
            edit.OnKey(TestHost.Key(ConsoleKey.Y, control: true));
            // Whatever the paste added is undone by Ctrl+Z, and the Ctrl+Y after it leaves "abc"
            // as it is.
            Assert.Equal("abc", edit.DisplayText);
        }

        [Fact]
        public void TypedTextIsPaintedInTheTextColourThroughARepeatedLetter()
        {
            var edit = Type("Get-Process");
            edit.PredictionTextColor = 0x1F;
            edit.UpdateLayout();
            var ctx = new RenderContext(null, 0, 5, 80);
            edit.OnPaint(ctx);
            var row = new CharInfo[80];
            ctx.ReadRow(0, row);
            // Get-Process has 11 characters, with e and s repeated. Every one of its cells must
            // carry TextColor, not the 0x1F prediction colour.
            Assert.All(row.Take(11), c => Assert.Equal(edit.TextColor, c.Attributes));
        }
    }
}
