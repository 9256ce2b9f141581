/*
 * Declares the Add-CompletionRule cmdlet with mandatory Pattern and Command strings, both bindable
 * from the pipeline; its processing methods contain no statements, so a call binds parameters and
 * writes nothing.
 */
using System.Management.Automation;

namespace garbedor.cmdlets
{
	[Cmdlet(VerbsCommon.Add, "CompletionRule",
		SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None,
		DefaultParameterSetName = "KeyBinding")]
	public class AddCompletionRuleCommand : PSCmdlet
	{
		[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true,
			HelpMessage = "Pattern")]
		public string Pattern { get; set; }

		[Parameter(Position = 1, Mandatory = true, ValueFromPipeline = true,
			HelpMessage = "Command")]
		public string Command { get; set; }

		protected override void BeginProcessing()
		{
		}

		protected override void ProcessRecord()
		{
		}
	}
}
