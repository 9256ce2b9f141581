using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace garbedor
{
    /// <summary>
    /// Owns the local runspace and runs queued PipelineTasks one at a time on its own thread. Tasks
    /// are created in the innermost pushed runspace, or in the local one when none is pushed.
    /// </summary>
    public class CommandRunner
    {
        public event ShouldExitHandler ShouldExit;

        public CommandRunner(ZHost host, RunspaceReadyHandler ready)
        {
            // The project's cmdlets are added to the default session by their Cmdlet attribute.
            var iss = InitialSessionState.CreateDefault();
            foreach (var type in typeof(CommandRunner).Assembly.GetTypes())
            {
                var attr = (CmdletAttribute)Attribute.GetCustomAttribute(type, typeof(CmdletAttribute));
                if (attr != null)
                    iss.Commands.Add(new SessionStateCmdletEntry(attr.VerbName + "-" + attr.NounName, type, null));
            }

            _LocalRunspace = RunspaceFactory.CreateRunspace(host, iss);
            // Pipelines run on the runner's thread, so a task's OnComplete is raised there too.
            _LocalRunspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
            _Thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "CommandRunner" };
            _Thread.Start();
        }

        public Runspace Runspace
        {
            get { return _Pushed.Count > 0 ? _Pushed.Peek() : _LocalRunspace; }
        }

        public bool IsRunspacePushed
        {
            get { return _Pushed.Count > 0; }
        }

        public void PushRunspace(Runspace runspace)
        {
            _Pushed.Push(runspace);
        }

        public void PopRunspace()
        {
            _Pushed.Pop();
        }

        public PipelineTask CreateTask(string cmd)
        {
            return CreateTask(new string[] { cmd });
        }

        public PipelineTask CreateTask(string[] cmds)
        {
            return new PipelineTask(Runspace, new Command("Out-Default"), cmds);
        }

        /// <summary>
        /// Tasks enqueued on the runner's own thread, as a task's OnComplete does, run next, in
        /// the order they were enqueued; others run after all that is queued.
        /// </summary>
        public void Enqueue(PipelineTask task)
        {
            lock (_Queue)
            {
                if (Thread.CurrentThread != _Thread)
                    _Queue.AddLast(task);
                else if (_InsertAfter == null)
                    _InsertAfter = _Queue.AddFirst(task);
                else
                    _InsertAfter = _Queue.AddAfter(_InsertAfter, task);
                Monitor.Pulse(_Queue);
            }
        }

        /// <summary>
        /// Queues the shutdown profiles and raises ShouldExit once they ran, or at once when there
        /// are none.
        /// </summary>
        public void ExecuteShutdownProfile(int exitCode)
        {
            PipelineTask last = null;
            foreach (var path in ProfilePaths("shutdown.ps1"))
            {
                last = CreateProfileTask(path);
                Enqueue(last);
            }

            if (last == null)
                RaiseShouldExit(exitCode);
            else
                last.OnComplete += (result) => RaiseShouldExit(exitCode);
        }

        /// <summary>
        /// The thread ends after the task it runs, then closes the local runspace.
        /// </summary>
        public void Stop()
        {
            lock (_Queue)
            {
                _Stopping = true;
                Monitor.Pulse(_Queue);
            }
        }

        private void Run(RunspaceReadyHandler ready)
        {
            _LocalRunspace.Open();
            foreach (var path in ProfilePaths("profile.ps1"))
                RunTask(CreateProfileTask(path));
            ready(_LocalRunspace.RunspaceStateInfo.State);

            while (true)
            {
                PipelineTask task;
                lock (_Queue)
                {
                    while (_Queue.Count == 0 && !_Stopping)
                        Monitor.Wait(_Queue);
                    if (_Stopping)
                        break;
                    task = _Queue.First.Value;
                    _Queue.RemoveFirst();
                    _InsertAfter = null;
                }
                RunTask(task);
            }
            _LocalRunspace.Close();
        }

        /// <summary>
        /// Returns once the task has completed, so the next one never runs beside it.
        /// </summary>
        private void RunTask(PipelineTask task)
        {
            var done = new ManualResetEventSlim();
            task.OnComplete += (result) => done.Set();
            try
            {
                task.Execute();
                done.Wait();
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("CommandRunner: task {0} failed: {1}", task.Commands[0], e.Message));
            }
        }

        private PipelineTask CreateProfileTask(string path)
        {
            var task = CreateTask(". '" + path.Replace("'", "''") + "'");
            task.UserTask = false;
            task.AddToHistory = false;
            return task;
        }

        private static IEnumerable<string> ProfilePaths(string name)
        {
            foreach (var dir in new string[] { ZHostConfig.AllUsersProfilePath, ZHostConfig.CurrentUserProfilePath })
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path))
                    yield return path;
            }
        }

        private void RaiseShouldExit(int exitCode)
        {
            if (ShouldExit != null)
                ShouldExit(this, exitCode);
        }

        private readonly Runspace _LocalRunspace;
        private readonly Stack<Runspace> _Pushed = new Stack<Runspace>();
        private readonly LinkedList<PipelineTask> _Queue = new LinkedList<PipelineTask>();
        private LinkedListNode<PipelineTask> _InsertAfter;
        private readonly Thread _Thread;
        private bool _Stopping;
    }
}
