/*
 * Declares a callback that takes a runspace state.
 */
using System.Management.Automation.Runspaces;

namespace garbedor
{
    public delegate void RunspaceReadyHandler(RunspaceState stateEventArgs);
}
