/*
 * Exercises the file commander and its FileListWindow panels by feeding them keystrokes. Each test
 * then checks the focused folder, the selection, the files on disk or the characters OnPaint
 * leaves in a RenderContext. Every test builds its folders under the TestHost directory and pumps
 * the TestWindowManager so queued window work is done before it asserts. Moving and deleting files
 * are checked by polling with TestHost.WaitFor rather than straight after the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using conlib;
using garbedor.oracle;
using Xunit;

namespace garbedor.Tests
{
    public class CommanderTests
    {
        /// <summary>
        /// A commander as ViewManager makes it, its left panel on the target folder and the
        /// focused right panel on a folder of files, the first file after ".." selected.
        /// </summary>
        static CommanderWindow Open(TestHost t, TestWindowManager wm, string source, string target)
        {
            var commander = new CommanderWindow(wm, new SmallRect(0, 0, 120, 17), t.Host, t.Text)
            {
                InputPrediction = new InputPrediction(new Oracle(t.Host, t.History), t.Text),
            };
            wm.Pump();
            commander.UpdateLayout();
            // Navigating the left panel first and then pressing Tab leaves focus on the right
            // panel, which the later Navigate moves to the source.
            commander.Navigate(target);
            commander.OnKey(TestHost.Key(ConsoleKey.Tab));
            commander.Navigate(source);
            commander.OnKey(TestHost.Key(ConsoleKey.DownArrow));
            // Down takes the cursor off "..", and Shift+Down selects the entry it leaves, so the
            // first file is selected while the cursor moves on.
            commander.OnKey(TestHost.Key(ConsoleKey.DownArrow, shift: true));
            wm.Pump();
            return commander;
        }

        static string MakeFolder(TestHost t, string name, params string[] files)
        {
            var dir = Directory.CreateDirectory(Path.Combine(t.Dir, name)).FullName;
            // Each file's content is its own name; CreateDirectory also accepts a folder that
            // already exists.
            foreach (var file in files)
                File.WriteAllText(Path.Combine(dir, file), file);
            return dir;
        }

        [Fact]
        public void EnterOpensTheFolderUnderTheCursorAndDotDotGoesBack()
        {
            using (var t = new TestHost())
            {
                var wm = new TestWindowManager();
                var top = MakeFolder(t, "top");
                var sub = MakeFolder(t, Path.Combine("top", "sub"));
                var commander = Open(t, wm, top, t.Dir);
                var changes = new List<string>();
                // Subscribed after Open, so Open's own navigation is not recorded and exactly the
                // two changes below must appear, in order.
                commander.OnFocusDirectoryChanged += () => changes.Add(commander.FocusDirectory);

                commander.OnKey(TestHost.Key(ConsoleKey.Enter));
                wm.Pump();
                Assert.Equal(sub, commander.FocusDirectory);
                // Home puts the cursor on "..", and Enter on it goes back to the parent.
                commander.OnKey(TestHost.Key(ConsoleKey.Home));
                commander.OnKey(TestHost.Key(ConsoleKey.Enter));
                Assert.Equal(top, commander.FocusDirectory);
                Assert.Equal(new[] { sub, top }, changes);
            }
        }

        [Fact]
        public void ShiftUpAndShiftDownSelectTheEntriesTheCursorLeaves()
        {
            using (var t = new TestHost())
            {
                var wm = new TestWindowManager();
                var panel = new FileListWindow(wm, new SmallRect(0, 0, 60, 17));
                panel.Navigate(MakeFolder(t, "source", "a1.txt", "b2.txt", "c3.txt"));
                wm.Pump();

                // Trace: Down moves to a1; Shift+Down selects a1 and moves to b2; Shift+Down
                // selects b2 and moves to c3; Shift+Up selects c3 and moves back to b2. That
                // leaves all three selected, and the names are sorted because selection order is
                // not checked.
                panel.OnKey(TestHost.Key(ConsoleKey.DownArrow));
                panel.OnKey(TestHost.Key(ConsoleKey.DownArrow, shift: true));
                panel.OnKey(TestHost.Key(ConsoleKey.DownArrow, shift: true));
                panel.OnKey(TestHost.Key(ConsoleKey.UpArrow, shift: true));

                Assert.Equal(new[] { "a1.txt", "b2.txt", "c3.txt" }, panel.SelectedItems.Select(i => i.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void RightStopsOnTheLastEntryLeftScrollsBackAndANewFolderShowsFromTheTop()
        {
            using (var t = new TestHost())
            {
                var wm = new TestWindowManager();
                var panel = new FileListWindow(wm, new SmallRect(0, 0, 60, 17));
                panel.UpdateLayout();
                // Sixty files plus ".." give Right and Left a long list to move through.
                panel.Navigate(MakeFolder(t, "many", Enumerable.Range(0, 60).Select(i => i + ".txt").ToArray()));
                wm.Pump();
                Func<string> firstShown = () =>
                {
                    var ctx = new RenderContext(null, 0, 17, 60);
                    panel.OnPaint(ctx);
                    var row = new CharInfo[60];
                    // Reads row 1 of the painted panel and keeps the two characters after column
                    // 0, which are ".." when the list shows from its top.
                    ctx.ReadRow(1, row);
                    return new string(row.Skip(1).Take(2).Select(c => c.Char.UnicodeChar).ToArray());
                };
                for (int i = 0; i < 6; i++)
                    panel.OnKey(TestHost.Key(i < 3 ? ConsoleKey.RightArrow : ConsoleKey.LeftArrow));
                // Three Right presses followed by three Left presses must bring the view back to
                // the top.
                Assert.Equal("..", firstShown());

                for (int i = 0; i < 3; i++)
                    panel.OnKey(TestHost.Key(ConsoleKey.RightArrow));
                var sub = MakeFolder(t, Path.Combine("one", "sub"));
                // The new folder holds only ".." and sub, and the earlier scrolling must not carry
                // over into it.
                panel.Navigate(Path.GetDirectoryName(sub));
                wm.Pump();
                Assert.Equal("..", firstShown());
                // Right stops on the last entry, sub, so Enter opens it.
                panel.OnKey(TestHost.Key(ConsoleKey.RightArrow));
                panel.OnKey(TestHost.Key(ConsoleKey.Enter));
                Assert.Equal(sub, panel.Dir);
            }
        }

        [Fact]
        public void F6MovesTheSelectedFileToTheOtherPanelsFolder()
        {
            using (var t = new TestHost())
            {
                var wm = new TestWindowManager();
                var source = MakeFolder(t, "source", "a.txt", "b.txt");
                var target = MakeFolder(t, "target");
                var commander = Open(t, wm, source, target);

                commander.OnKey(TestHost.Key(ConsoleKey.F6));

                // The file selected by Open is moved alone: one file arrives in target and the
                // other stays in source.
                TestHost.WaitFor(() => Directory.GetFiles(target).Length == 1);
                Assert.Single(Directory.GetFiles(source));
            }
        }

        [Fact]
        public void F8DeletesTheSelectedFileOnYesAndKeepsItOnNo()
        {
            using (var t = new TestHost())
            {
                var wm = new TestWindowManager();
                var source = MakeFolder(t, "source", "a.txt", "b.txt");
                var commander = Open(t, wm, source, t.Dir);

                commander.OnKey(TestHost.Key(ConsoleKey.F8));
                t.Answer("n");
                // The confirmation prompt echoes the typed answer after its default, which shows
                // the "n" was read before the files are counted.
                TestHost.WaitFor(() => t.Text.ToString().Contains("(default is \"Y\"): n"));
                Assert.Equal(2, Directory.GetFiles(source).Length);

                commander.OnKey(TestHost.Key(ConsoleKey.F8));
                t.Answer("y");
                // Answering y deletes just the selected file.
                TestHost.WaitFor(() => Directory.GetFiles(source).Length == 1);
            }
        }

        [Fact]
        public void TypingInTheFilterBoxNarrowsThePanelsList()
        {
            using (var t = new TestHost())
            {
                var wm = new TestWindowManager();
                var source = MakeFolder(t, "source", "apple.txt", "grape.txt", "melon.txt");
                var commander = Open(t, wm, source, t.Dir);

                // Ctrl+F opens the filter box, and then "pl" is typed. apple.txt has "pl" inside
                // its name, not at the start, while grape.txt and melon.txt lack it.
                commander.OnKey(TestHost.Key(ConsoleKey.F, control: true));
                commander.OnKey(TestHost.Key(ConsoleKey.P, c: 'p'));
                commander.OnKey(TestHost.Key(ConsoleKey.L, c: 'l'));
                wm.Pump();

                commander.UpdateLayout();
                var ctx = new RenderContext(null, 0, 17, 120);
                commander.OnPaint(ctx);
                // Joins all 17 painted rows of the 120-column window into one string to search.
                var screen = string.Join("\n", Enumerable.Range(0, 17).Select(y =>
                {
                    var row = new CharInfo[120];
                    ctx.ReadRow(y, row);
                    return new string(row.Select(c => c.Char.UnicodeChar).ToArray());
                }));
                Assert.Contains("apple.txt", screen);
                Assert.DoesNotContain("grape.txt", screen);
                Assert.DoesNotContain("melon.txt", screen);
            }
        }
    }
}
