/*
 * Declares a cmdlet registered as Invoke-CompletionResult, with optional File and Script strings
 * bindable from the pipeline; its processing methods contain no statements, so a call writes no
 * output.
 */
using System.Management.Automation;

namespace garbedor.cmdlets
{
	[Cmdlet(VerbsLifecycle.Invoke, "CompletionResult",
		SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None,
		DefaultParameterSetName = "KeyBinding")]
	public class InvokeCmdScriptCommand : PSCmdlet
	{
		[Parameter(Position = 0, Mandatory = false, ValueFromPipeline = true,
			HelpMessage = "Input string")]
		public string File { get; set; }

		[Parameter(Position = 1, Mandatory = false, ValueFromPipeline = true,
			HelpMessage = "Input string")]
		public string Script { get; set; }

		protected override void BeginProcessing()
		{
		}

		protected override void ProcessRecord()
		{
		}
	}
}
