using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace garbedor
{
    //
    // Summary:
    //     Helper class for PowerShell operations
    static class PipelineHelper
    {
        //
        // Summary:
        //     Determine if pipe finished execution
        public static bool IsDone(this PipelineStateInfo psi)
        {
            // Completed, Stopped and Failed are the terminal states; any other state means the
            // pipeline may still change.
            return (psi.State == PipelineState.Completed ||
            psi.State == PipelineState.Stopped ||
            psi.State == PipelineState.Failed); 
        }

        //
        // Summary:
        //     Determine if pipe finished execution in failed state
        public static bool IsFailed(this PipelineStateInfo info)
        {
            return (info.State == PipelineState.Failed);
        }
    }
}
