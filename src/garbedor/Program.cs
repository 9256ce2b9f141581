/*
 * Runs the whole application on one input queue: Main posts Init to the queue and then blocks in
 * Run, so all setup happens inside the queue's loop. Init builds the history, the view manager,
 * the script host and the prediction oracle in dependency order, then hands the queue's key focus
 * to the view manager. The host's exit event stops the queue, which lets Run and Main return.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System;
using System.IO;
using System.Linq;
using garbedor.oracle;
using conlib;
using System.Diagnostics;

namespace garbedor
{
    internal class Program
    {
        static CommandHistory History;
        static ZHost Host;
        static InputQueue AppQueue;
        static ViewManager ViewMan;
        static Oracle Oracle;

        static void Main(string[] args)
        {
            AppQueue = new InputQueue();
            AppQueue.Post(() =>
            {
                Init();
            });
            AppQueue.Run();
        }

        static void Init()
        {
            // CTRL+C console hook
            System.Console.CancelKeyPress += (object sender, ConsoleCancelEventArgs args) =>
            {
                // Posh host console already handles ctrl+c. We don't need windows hook
                Trace.Write("Received Ctrl+C\n");

                args.Cancel = true; // !!! This stops the process from self-terminating which is what we want
            };

            // The profile folder has to exist before the history file path inside it is resolved
            // and used.
            ZHostConfig.EnsureProfileFolder();
            History = new CommandHistory(Path.GetFullPath(Path.Combine(ZHostConfig.CurrentUserProfilePath, "ps.history")));
            ViewMan = new ViewManager(AppQueue);
            // The view manager is created first because the host writes into its text and prompt
            // terminals.
            Host = new ZHost(History, ViewMan.TextTerm, ViewMan.PromptTerm, AppQueue);
            Host.OnExit += (int ExitCode) =>
            {
                AppQueue.Stop();
            };

            Oracle = new Oracle(Host, History);
            // Runs only once both Host and Oracle exist, since the prediction wraps the oracle and
            // the view manager subscribes to host events here.
            ViewMan.SetScriptHost(Host, History, new InputPrediction(Oracle, ViewMan.TextTerm));

            AppQueue.Focus = ViewMan;
        }
    }
}
