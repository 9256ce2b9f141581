using System;
using System.IO;
using System.Management.Automation.Runspaces;
using conlib;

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

        public void Dispose()
        {
            Host.SetShouldExit(0);
        }
    }
}
