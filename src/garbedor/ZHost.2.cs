/*
 * Hosts PowerShell for the terminal, queuing commands on a CommandRunner. After each user command
 * the Prompt function runs with host output redirected to a separate prompt terminal, and that
 * text goes to OnDisplayPrompt before the caller's task completes. So the task from Execute
 * reports the command's pipeline state only once the next prompt is ready. Application runs are
 * counted so the window title is saved and restored around the outermost one. Exit takes two steps
 * through SetShouldExit, and runspace pushing and popping go to the runner.
 */
using System;
using System.Threading;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using s = conlib.StockObjects;

namespace garbedor
{
    public class ZHost : PSHost, IHostSupportsInteractiveSession
    {
        public delegate void ExitHandler(int exitCode);
        public delegate void DisplayPromptHandler(string prompt);
        public delegate void ExecuteAppHandler(bool bExec);

        /// <summary>
        /// Static, so every ZHost in the process reports the same InstanceId.
        /// </summary>
        private static readonly Guid _INSTANCE_ID = Guid.NewGuid();

        /// <summary>
        /// Captured when the host is built, on the constructing thread; the culture properties
        /// return these even if the thread cultures change later.
        /// </summary>
        private readonly CultureInfo _originalCultureInfo = Thread.CurrentThread.CurrentCulture;
        private readonly CultureInfo _originalUICultureInfo = Thread.CurrentThread.CurrentUICulture;
        private string _SavedTitle;
        /// <summary>
        /// Nesting depth of application runs. Only the steps from 0 to 1 and from 1 to 0 touch the
        /// title and raise OnExecuteApp, so two nested begins save the title once and restore it
        /// after the second end.
        /// </summary>
        private int _InApp;
        /// <summary>
        /// Set by the first SetShouldExit; after that, Execute and ExecuteWorker no longer queue
        /// the prompt function.
        /// </summary>
        public bool IsClosing;
        private ZHostOptions _Options;
        private CommandRunner _Runner;
        private readonly ZUI _UI;
        private conlib.ITextTerminal _TextTerm;
        private conlib.ITextTerminal _PromptTerm;
        private ICommandHistoryReceiver _History;

        public ZHost(ICommandHistoryReceiver history, conlib.ITextTerminal textTerm, conlib.ITextTerminal promptTerm, conlib.InputQueue inputQueue)
        {
            _Options = new ZHostOptions();
            _History = history;
            _PromptTerm = promptTerm;
            _TextTerm = textTerm;
            _UI = new ZUI(textTerm, inputQueue);
            // The runner gets a callback that runs the prompt function with a fresh completion
            // source no caller holds, reporting Completed. The runner's ShouldExit is routed to
            // SetShouldExit.
            _Runner = new CommandRunner(this, args => { ExecutePromptFunction(new TaskCompletionSource<PipelineState>(), PipelineState.Completed); });
            _Runner.ShouldExit += (source, args) => { SetShouldExit(args); };
        }

        public override CultureInfo CurrentCulture
        {
            get {  return _originalCultureInfo; }
        }

        public override CultureInfo CurrentUICulture
        {
            get {  return _originalUICultureInfo; }
        }

        public override Guid InstanceId
        {
            get { return _INSTANCE_ID; }
        }

        public override string Name
        {
            get { return "garbedor"; }
        }

        public override PSObject PrivateData
        {
            get { return PSObject.AsPSObject(_Options); }
        }

        public override PSHostUserInterface UI
        {
            get { return _UI; }
        }

        public override Version Version
        {
            get { return Assembly.GetEntryAssembly().GetName().Version; }
        }

        public event ExitHandler OnExit;
        public event Action OnBeforeExecute;
        public event DisplayPromptHandler OnDisplayPrompt;
        public event ExecuteAppHandler OnExecuteApp;

        public override void EnterNestedPrompt()
        {
            throw new NotImplementedException("Cannot suspend the shell, EnterNestedPrompt() method is not implemented by MyHost.");
        }

        public override void ExitNestedPrompt()
        {
            throw new NotImplementedException("The ExitNestedPrompt() method is not implemented by MyHost.");
        }

        public override void NotifyBeginApplication()
        {
            if (_InApp == 0)
            {
                _SavedTitle = _UI.RawUI.WindowTitle;
                if (OnExecuteApp != null)
                    OnExecuteApp(true);
            }

            _InApp++;
        }

        public override void NotifyEndApplication()
        {
            _InApp--;

            if (_InApp == 0)
            {
                _UI.RawUI.WindowTitle = _SavedTitle;
                if (OnExecuteApp != null)
                    OnExecuteApp(false);
            }
        }

        public bool IsRunspacePushed 
        { 
            get { return _Runner.IsRunspacePushed; }
        }

        public Runspace Runspace
        {
            get { return _Runner.Runspace; }
        }

        public void PopRunspace()
        {
            _Runner.PopRunspace();
        }

        public void PushRunspace(Runspace runspace)
        {
            _Runner.PushRunspace(runspace);   
        }

        public void StopPipeline()
        {
        }

        /// <summary>
        /// A non-empty command runs through ExecuteWorker. An empty one only refreshes the prompt
        /// and reports NotStarted, or, once closing, completes at once with NotStarted.
        /// </summary>
        public Task<PipelineState> Execute(string cmd, ZHostCommandContext ctx)
        {
            var ts = new TaskCompletionSource<PipelineState>();

            if (!string.IsNullOrEmpty(cmd))
            {
                var task = _Runner.CreateTask(cmd);
                // The flag comes from the options for this command text. History is written on
                // completion only if the flag is set and a context was given.
                task.AddToHistory = _Options.AddHistory(cmd);
                ExecuteWorker(task, ctx, ts);
            }
            else if (!IsClosing)
            {
                ExecutePromptFunction(ts, PipelineState.NotStarted);
            }
            else
            {
                ts.SetResult(PipelineState.NotStarted);
            }
            return ts.Task;
        }

        public PipelineTask CreateTask(string cmd)
        {
            return _Runner.CreateTask(cmd);
        }

        public PipelineTask CreateTask(string[] cmds)
        {
            return _Runner.CreateTask(cmds);
        }

        public Task<PipelineState> Execute(PipelineTask task)
        {
            var ts = new TaskCompletionSource<PipelineState>();

            ExecuteWorker(task, new ZHostCommandContext { TargetDir = System.Environment.CurrentDirectory, UserText= ""}, ts);

            return ts.Task;
        }

        /// <summary>
        /// Stamps ctx.Time before enqueueing, so Duration covers both queue wait and run time. Only
        /// user tasks raise OnBeforeExecute, print errors and queue a prompt.
        /// </summary>
        private void ExecuteWorker(PipelineTask task, ZHostCommandContext ctx, TaskCompletionSource<PipelineState> taskSource)
        {
            if (task.UserTask && OnBeforeExecute != null)
                OnBeforeExecute();

            if (ctx != null)
                ctx.Time = DateTime.UtcNow;

            task.OnComplete += new Action<PipelineExecutionResult>( (result) => {
                if (ctx != null)
                    ctx.Duration = DateTime.UtcNow - ctx.Time;

                if (task.UserTask)
                    Trace.WriteLine(string.Format("ZHost: complete user task. Status={0}", result.ExecutionStatus));
                if (task.AddToHistory && ctx != null)
                {
                    ctx.ExecutionStatus = result.ExecutionStatus;
                    // Every command of the task is recorded with the same context object, so a
                    // task of two commands adds two entries that share one status and duration.
                    foreach (var item in task.Commands)
                        _History.Add(item, ctx);
                }

                if (result.Failure != null)
                    Trace.WriteLine(string.Format("command {0} failed", task.Commands[0]));
                // PowerShell hands a hosted pipeline's errors to nobody: the user's are shown here.
                if (task.UserTask)
                {
                    foreach (var error in result.Errors)
                        _UI.WriteErrorLine(error.ToString());
                    if (result.Failure != null)
                        _UI.WriteErrorLine(result.Failure.Message);
                }
                // A user task's completion source is finished by the prompt function, after the
                // prompt is shown; other tasks, and any task while closing, finish here.
                if (task.UserTask && !IsClosing)
                    ExecutePromptFunction(taskSource, result.State);
                else
                    taskSource.SetResult(result.State);
            });

            _Runner.Enqueue(task);   
        }

        public void ChangeDirectory(string dir)
        {
            // A null context means no timing or history, and the returned task is not awaited.
            Execute("cd " + QuoteLiteral(dir), null);
        }

        /// <summary>
        /// Wraps a value in single quotes so PowerShell reads it as one literal, doubling the ASCII
        /// apostrophe and the four typographic single quotes. For example, O'Neil becomes
        /// 'O''Neil'. Null or empty input is returned unchanged, so ChangeDirectory then sends just
        /// "cd ".
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var sb = new StringBuilder("'");
            foreach (char ch in value)
            {
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    sb.Append(ch);
                sb.Append(ch);
            }
            return sb.Append('\'').ToString();
        }

        /// <summary>
        /// Runs Prompt as a script without history. Before it runs, the prompt terminal is cleared
        /// and host output is redirected to it. On completion the output items are appended, the
        /// whole terminal text is read back as the prompt, output returns to the main terminal, and
        /// the source completes with lastState, the earlier command's state rather than the
        /// prompt's.
        /// </summary>
        private void ExecutePromptFunction(TaskCompletionSource<PipelineState> taskSource, PipelineState lastState)
        {
            // The script's first line copies the PowerShell file-system location into the process
            // current directory, so .NET calls with relative paths resolve where the user is.
            PipelineTask task = _Runner.CreateTask(
@"[Environment]::CurrentDirectory = Get-Location -PSProvider FileSystem
Prompt
");
            task.AddToHistory = false;
            task.RunAsScript = true;
            task.DefaultOutput = false;
            task.OnComplete += new Action<PipelineExecutionResult>( (result) => {
                var sb = new StringBuilder();
                foreach (var item in result.Output)
                    sb.Append(item);

                _PromptTerm.Write(sb.ToString());
                var prompt = _PromptTerm.ToString();
                _UI.TextTerm = _TextTerm;

                if (OnDisplayPrompt != null)
                    OnDisplayPrompt(prompt);
                taskSource.SetResult(lastState);
            });

            task.OnBeforeExecute += new Action(() => {
                _PromptTerm.Clear();
                _UI.TextTerm = _PromptTerm;
            });
            _Runner.Enqueue(task);
        }

        /// <summary>
        /// The first call marks the host as closing and runs the shutdown profile with the exit
        /// code. Any later call raises OnExit with its own code and stops the runner, so after exit
        /// 3 and then a request with 0, OnExit sees 0.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
            if (!IsClosing)
            {
                IsClosing = true;
                Trace.Write("Running Exit Scripts...");
                _Runner.ExecuteShutdownProfile(exitCode);
                Trace.Write("Shutting Down.");
            }
            else
            {
                if (OnExit != null)
                    OnExit(exitCode);
                _Runner.Stop();
            }
        }
    }
}
