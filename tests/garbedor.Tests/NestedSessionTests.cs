/*
 * Starts a second copy of the program with its own home folder. It checks that $PID reports that
 * process while entered through Enter-PSHostProcess, and this process again after
 * Exit-PSHostProcess. The other process is killed in the finally block whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace garbedor.Tests
{
    public class NestedSessionTests
    {
        [Fact]
        public void CommandsRunInTheEnteredProcessUntilExitPSHostProcess()
        {
            var home = Directory.CreateTempSubdirectory("garbedor-home").FullName;
            using (var other = TestHost.StartProgram(home))
            using (var t = new TestHost())
            {
                try
                {
                    // PowerShell's pipe for Enter-PSHostProcess is there once the other process hosts it.
                    for (int i = 0; i < 600 && Directory.GetFiles(Path.GetTempPath(), "CoreFxPipe_PSHost.*." + other.Id + ".None.*").Length == 0; i++)
                        Thread.Sleep(100);

                    // Reached after the pipe appears or after 600 waits of 100 ms, about a minute.
                    t.Run("Enter-PSHostProcess -Id " + other.Id + " -AppDomainName None");
                    // Cleared so only the $PID output is searched.
                    t.Text.Clear();
                    t.Run("$PID");
                    Assert.Contains(other.Id.ToString(), t.Text.ToString());

                    t.Run("Exit-PSHostProcess");
                    t.Text.Clear();
                    t.Run("$PID");
                    Assert.Contains(Environment.ProcessId.ToString(), t.Text.ToString());
                }
                finally
                {
                    other.Kill();
                }
            }
        }
    }
}
