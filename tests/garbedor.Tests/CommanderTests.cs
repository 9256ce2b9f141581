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
        /// Runs what the windows post when the test pumps it; painting is done by the test.
        /// </summary>
        class WindowManager : IWindowManager
        {
            readonly Queue<Action> _Posted = new Queue<Action>();

            public void Post(Action h)
            {
                lock (_Posted)
                    _Posted.Enqueue(h);
            }

            public void InvalidateWindow(Window invWnd)
            {
            }

            public void Pump()
            {
                while (true)
                {
                    Action h;
                    lock (_Posted)
                    {
                        if (_Posted.Count == 0)
                            return;
                        h = _Posted.Dequeue();
                    }
                    h();
                }
            }
        }

        static ConsoleKeyInfo Key(ConsoleKey key, bool shift = false, bool control = false, char c = '\0')
        {
            return new ConsoleKeyInfo(c, key, shift, false, control);
        }

        /// <summary>
        /// A commander as ViewManager makes it, its left panel on the target folder and the
        /// focused right panel on a folder of files, the first file after ".." selected.
        /// </summary>
        static CommanderWindow Open(TestHost t, WindowManager wm, string source, string target)
        {
            var commander = new CommanderWindow(wm, new SmallRect(0, 0, 120, 17), t.Host, t.Text)
            {
                InputPrediction = new InputPrediction(new Oracle(t.Host, t.History), t.Text),
            };
            wm.Pump();
            commander.UpdateLayout();
            commander.Navigate(target);
            commander.OnKey(Key(ConsoleKey.Tab));
            commander.Navigate(source);
            commander.OnKey(Key(ConsoleKey.DownArrow));
            commander.OnKey(Key(ConsoleKey.DownArrow, shift: true));
            wm.Pump();
            return commander;
        }

        static string MakeFolder(TestHost t, string name, params string[] files)
        {
            var dir = Directory.CreateDirectory(Path.Combine(t.Dir, name)).FullName;
            foreach (var file in files)
                File.WriteAllText(Path.Combine(dir, file), file);
            return dir;
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void F6MovesTheSelectedFileToTheOtherPanelsFolder()
        {
            using (var t = new TestHost())
            {
                var wm = new WindowManager();
                var source = MakeFolder(t, "source", "a.txt", "b.txt");
                var target = MakeFolder(t, "target");
                var commander = Open(t, wm, source, target);

                commander.OnKey(Key(ConsoleKey.F6));

                WaitFor(() => Directory.GetFiles(target).Length == 1);
                Assert.Single(Directory.GetFiles(source));
            }
        }

        [Fact]
        public void F8DeletesTheSelectedFileOnYesAndKeepsItOnNo()
        {
            using (var t = new TestHost())
            {
                var wm = new WindowManager();
                var source = MakeFolder(t, "source", "a.txt", "b.txt");
                var commander = Open(t, wm, source, t.Dir);

                commander.OnKey(Key(ConsoleKey.F8));
                Answer(t.Queue, ConsoleKey.N, 'n');
                WaitFor(() => t.Text.ToString().Contains("(default is \"Y\"): n"));
                Assert.Equal(2, Directory.GetFiles(source).Length);

                commander.OnKey(Key(ConsoleKey.F8));
                Answer(t.Queue, ConsoleKey.Y, 'y');
                WaitFor(() => Directory.GetFiles(source).Length == 1);
            }
        }

        /// <summary>
        /// Types the answer once the confirmation reads a line, then Enter.
        /// </summary>
        static void Answer(InputQueue queue, ConsoleKey key, char c)
        {
            for (int i = 0; i < 600 && !(queue.Focus != null && queue.Focus.OnKey(Key(key, c: c))); i++)
                Thread.Sleep(100);
            queue.Focus.OnKey(Key(ConsoleKey.Enter, c: '\r'));
        }

        [Fact]
        public void TypingInTheFilterBoxNarrowsThePanelsList()
        {
            using (var t = new TestHost())
            {
                var wm = new WindowManager();
                var source = MakeFolder(t, "source", "apple.txt", "grape.txt", "melon.txt");
                var commander = Open(t, wm, source, t.Dir);

                commander.OnKey(Key(ConsoleKey.F, control: true));
                commander.OnKey(Key(ConsoleKey.P, c: 'p'));
                commander.OnKey(Key(ConsoleKey.L, c: 'l'));
                wm.Pump();

                commander.UpdateLayout();
                var ctx = new RenderContext(null, 0, 17, 120);
                commander.OnPaint(ctx);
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
