using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Threading;
using conlib;
using Xunit;

namespace garbedor.Tests
{
    /// <summary>
    /// ZHost joined as Program joins it: a command history in a new folder, a text and a prompt
    /// terminal, the input queue and the real CommandRunner.
    /// </summary>
    sealed class TestHost : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("garbedor").FullName;
        public readonly MemoryTextTerminal Text = new MemoryTextTerminal(120, 10000);
        public readonly MemoryTextTerminal Prompt = new MemoryTextTerminal(120, 100);
        public readonly InputQueue Queue = new InputQueue();
        public readonly CommandHistory History;
        public readonly ZHost Host;

        public TestHost()
        {
            History = new CommandHistory(HistoryFile);
            Host = new ZHost(History, Text, Prompt, Queue);
        }

        public string HistoryFile
        {
            get { return Path.Combine(Dir, "ps.history"); }
        }

        /// <summary>
        /// Runs a command as the input line does and waits for the prompt after it.
        /// </summary>
        public PipelineState Run(string cmd)
        {
            var task = Host.Execute(cmd, new ZHostCommandContext { TargetDir = Environment.CurrentDirectory, UserText = cmd });
            if (!task.Wait(TimeSpan.FromSeconds(60)))
                throw new TimeoutException(cmd);
            return task.Result;
        }

        /// <summary>
        /// The built program, its keys on standard input, in a new home folder.
        /// </summary>
        public static Process StartProgram(string home)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "garbedor.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = home,
            };
            start.Environment["HOME"] = home;
            return Process.Start(start);
        }

        public static ConsoleKeyInfo Key(ConsoleKey key, bool shift = false, bool control = false, char c = '\0')
        {
            return new ConsoleKeyInfo(c, key, shift, false, control);
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Types a line once the host reads one (PromptView gives its editor the queue's focus).
        /// </summary>
        public void Answer(string line)
        {
            var first = line.Length > 0 ? Key(0, c: line[0]) : Key(ConsoleKey.Enter, c: '\r');
            for (int i = 0; i < 600 && !(Queue.Focus != null && Queue.Focus.OnKey(first)); i++)
                Thread.Sleep(100);
            foreach (var c in line.Skip(1))
                Queue.Focus.OnKey(Key(0, c: c));
            if (line.Length > 0)
                Queue.Focus.OnKey(Key(ConsoleKey.Enter, c: '\r'));
        }

        public void Dispose()
        {
            Host.SetShouldExit(0);
        }
    }
}

namespace garbedor.Tests
{
    /// <summary>
    /// Runs what the windows post when the test pumps it; painting is done by the test.
    /// </summary>
    class TestWindowManager : IWindowManager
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
}
