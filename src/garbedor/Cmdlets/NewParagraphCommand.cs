/*
 * Declares the New-Paragraph cmdlet without parameters; BeginProcessing defers to the base class
 * and ProcessRecord writes nothing.
 */
using System.Management.Automation;

namespace garbedor.Cmdlets
{
	[Cmdlet(VerbsCommon.New, "Paragraph",
		SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None,
		DefaultParameterSetName = "KeyBinding")]
	public class NewParagraphCommand : PSCmdlet
	{
		protected override void BeginProcessing()
		{
			base.BeginProcessing();
		}

		protected override void ProcessRecord()
		{
		}
	}
}
