using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Security;

namespace garbedor
{
    /// <summary>
    /// Helper class to handle pipeline asynchronicity within garbedor
    /// 
    /// once constructed, the pipeline awaits Execute() calls from
    /// garbedor host.
    /// </summary>
    public class PipelineTask
    {
        #region Constructor
        /// <summary>
        /// Create a new PipelineTask
        /// </summary>
        /// <param name="rs">runspace the pipeline is created in</param>
        /// <param name="defaultOut">default output command appended to the pipeline</param>
        /// <param name="command">commands of the pipeline</param>
        public PipelineTask(Runspace rs, Command defaultOut, string[] command)
        {
            _RunSpace = rs;
            _DefaultOutputCommand = defaultOut;
            _Commands = command;
        }
        #endregion

        #region Public Attributes
        /// <summary>
        /// True if this command was submitted by the ui user, false if
        /// it's an internal task.
        /// </summary>
        public bool UserTask = true;

        /// <summary>
        /// true if this command shall be added to PowerShell history,
        /// false otherwise.
        /// 
        /// Internal commands shall not sit in there.
        /// </summary>
        public bool AddToHistory = true;

        /// <summary>
        /// if true, the default out will be the last command in the pipeline,
        /// if false, the deafult out won't be added, so you have to take
        /// care about the out method yourself. 
        /// </summary>
        public bool DefaultOutput = true;

        /// <summary>
        /// if true, each command (except for the default out) will be treated as 
        /// an inline script, so PowerShell does it's command lookup on each command
        /// 
        /// if false, commands are expected to be well known, but can be executed
        /// much faster.
        /// </summary>
        public bool RunAsScript = true;

        /// <summary>
        /// input items fed into the pipeline.
        /// </summary>
        public System.Collections.IEnumerable Input;

        /// <summary>
        /// Variables assigned by calls inside of pipeline will only be visible inside of this pipeline
        /// 
        /// A new child scope will be pushed before each invokation takes place, and popped afterwards.
        /// </summary>
        public bool UseLocalScope;

        /// <summary>
        /// Invoked as the pipeline task begins
        /// </summary>
        public event Action OnBeforeExecute;

        /// <summary>
        /// Invoked when it's over
        /// </summary>
        public event Action<PipelineExecutionResult> OnComplete;
        #endregion

        /// <summary>
        /// Internal, call execute within Zhost only.
        /// </summary>
        internal void Execute()
        {
            #region Detetails
            // This method is called by the host as soon as the pipeline is processed
            // in the UI thread. At this point, we're sure that the prompt is drawn and
            // the host it able to receive the pipeline's output.
            // 
            // The method initializes the pipeline, and takes care about the output.
            // 
            // The methods Intance.Invoke()-Method is syncronous. So messing up the
            // host's internals while it's invoking another command is not a suitable idead.
            // 
            // The default-output waits for each command be processed. Adding the default output
            //  by ourselves enforces this behaviour
            #endregion

            if (OnBeforeExecute != null)
                OnBeforeExecute();

            // The first command string becomes the pipeline's script. AddToHistory decides whether
            // PowerShell records it.
            _pipeline = _RunSpace.CreatePipeline(_Commands[0], AddToHistory);
            for (int i = 1; i < _Commands.Length; ++i)
            {
                // The remaining commands follow RunAsScript and UseLocalScope; the first command
                // is not affected by them.
                _pipeline.Commands.Add(new Command(_Commands[i], RunAsScript, UseLocalScope));
            }

            if (DefaultOutput)
            {
                // Default output goes last so it consumes everything the earlier commands emit.
                _pipeline.Commands.Add(_DefaultOutputCommand);
            }

            // The handler is attached before Invoke so the completion state is not missed. A
            // remote pipeline's Invoke keeps the output for itself, so that task completes after.
            if (!_RunSpace.RunspaceIsRemote)
                _pipeline.StateChanged += (object sender, PipelineStateEventArgs e) =>
                                  OnPipelineStateChanged((Pipeline)sender, e.PipelineStateInfo, null);

            Collection<PSObject> output = null;
            try
            {
                // Invoke is synchronous. Null Input is replaced by an empty array.
                output = _pipeline.Invoke((Input != null) ? Input : EmptyArray);
            }
            catch (Exception e)
            {
                // A pipeline that fails before it runs reaches no end state, so the task completes
                // here with the exception as its failure.
                if (!_pipeline.PipelineStateInfo.IsDone() && OnComplete != null)
                    OnComplete(new PipelineExecutionResult(null, null, e, PipelineState.Failed, false));
            }

            if (_RunSpace.RunspaceIsRemote)
                OnPipelineStateChanged(_pipeline, _pipeline.PipelineStateInfo, output);
            // Its results are handed on by now.
            _pipeline.Dispose();
        }


        private void OnPipelineStateChanged(Pipeline pipeline, PipelineStateInfo stateInfo, Collection<PSObject> output)
        {
            // Only terminal states are handled; intermediate state changes are ignored.
            if (!PipelineHelper.IsDone(stateInfo))
                return;

            Trace.WriteLine("CommandRunner: Pipeline is Done");

            // Notify stop reason
            var error = stateInfo.Reason;

            // Handle all errors; a remote pipeline's readers only hand over what they hold, which
            // at this point is everything.
            var errs = _RunSpace.RunspaceIsRemote ? pipeline.Error.NonBlockingRead() : pipeline.Error.ReadToEnd();

            // Handle all outputs
            var objs = _RunSpace.RunspaceIsRemote ? output : pipeline.Output.ReadToEnd();

            // Ask powershell, if everythings seemed to work out. A remote runspace offers no
            // session state here: there it worked out if it completed without errors.
            var status = _RunSpace.RunspaceIsRemote ? stateInfo.State == PipelineState.Completed && errs.Count == 0
                                                    : (bool)_RunSpace.SessionStateProxy.PSVariable.Get("?").Value;

            if (OnComplete != null)
                OnComplete(new PipelineExecutionResult(objs, errs, error, stateInfo.State, status));
        }

        /// <summary>
        /// Shared by all tasks and never written to.
        /// </summary>
        private static readonly object[] EmptyArray = new object[0]; 

        public string[] Commands
        {
            get
            {
                return _Commands;
            }
        }

        private readonly Command _DefaultOutputCommand;
        private readonly Runspace _RunSpace;
        Pipeline _pipeline;
        private string[] _Commands;
    }
}
