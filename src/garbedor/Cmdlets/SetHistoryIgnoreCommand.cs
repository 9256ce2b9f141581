/*
 * Declares the Set-HistoryIgnore cmdlet, which stores its list of command names on the host's
 * options object.
 */
using System;
using System.Management.Automation;

namespace garbedor.cmdlets
{
	[Cmdlet(VerbsCommon.Set, "HistoryIgnore",
		SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None,
		DefaultParameterSetName = "KeyBinding")]
	public class SetHistoryIgnoreCommand : PSCmdlet
	{
		[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true,
			HelpMessage = "Commands to ignore")]
		public string[] IgnoreList { get; set; }

		protected override void BeginProcessing()
		{
		}

		protected override void ProcessRecord()
		{
			try
			{
				// The cast assumes the host's PrivateData wraps a ZHostOptions; any exception
				// here, such as a failed cast, becomes a terminating error.
				var host = (ZHostOptions)Host.PrivateData.BaseObject;
				host.HistoryIgnoreList = IgnoreList;
			}
			catch (Exception expt)
			{
				ThrowTerminatingError(new ErrorRecord(expt, "Exception Thrown", ErrorCategory.NotSpecified, this));
			}
		}
	}
}
