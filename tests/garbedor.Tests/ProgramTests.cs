/*
 * Starts the built program in a new home folder whose profile and shutdown scripts each leave a
 * marker file, then types keys into its redirected standard input. It checks that the typed
 * command reaches the history file, that exit ends the process with code 0, and that both scripts
 * ran.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace garbedor.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The built program, its keys on standard input through the console stand-in: Ctrl+P
        /// turns predictions off, Ctrl+V pastes from the empty clipboard, then a command, then
        /// exit.
        /// </summary>
        [Fact]
        public void ProgramRunsTypedCommandsAndEndsOnExit()
        {
            var home = Directory.CreateTempSubdirectory("garbedor-home").FullName;
            var profileDir = Path.Combine(home, "WindowsPowerShell");
            Directory.CreateDirectory(profileDir);
            File.WriteAllText(Path.Combine(profileDir, "profile.ps1"), "Set-Content -Path (Join-Path $HOME 'started') -Value 1");
            File.WriteAllText(Path.Combine(profileDir, "shutdown.ps1"), "Set-Content -Path (Join-Path $HOME 'stopped') -Value 1");
            var history = Path.Combine(profileDir, "ps.history");

            using (var program = TestHost.StartProgram(home))
            {
                program.StandardInput.Write("\u0010\u0016Write-Output typed-command\r");
                program.StandardInput.Flush();
                // Polls up to 600 times at 100 ms (about a minute) until the history file holds
                // the command, so exit is typed only after the command has been recorded.
                for (int i = 0; i < 600 && !(File.Exists(history) && File.ReadAllText(history).Contains("typed-command")); i++)
                    Thread.Sleep(100);
                program.StandardInput.Write("\u0010exit\r");
                program.StandardInput.Close();
                // Reading of the output starts before the wait, so a full output pipe cannot hold
                // up the child's exit; the text is only looked at as the failure message.
                var output = program.StandardOutput.ReadToEndAsync();

                var exited = program.WaitForExit(60000);
                if (!exited)
                    program.Kill();
                Assert.True(exited, output.Result);
                Assert.Equal(0, program.ExitCode);
            }

            // The history file must keep the command text as a quoted "Command" value.
            Assert.Contains("\"Command\":\"Write-Output typed-command\"", File.ReadAllText(history));
            Assert.True(File.Exists(Path.Combine(home, "started")));
            Assert.True(File.Exists(Path.Combine(home, "stopped")));
        }
    }
}
