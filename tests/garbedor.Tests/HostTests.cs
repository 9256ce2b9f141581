/*
 * Runs commands through a TestHost and checks what reaches its terminal text, history file, prompt
 * and exit event. The cases cover output, history ignoring, completion, Read-Host, prompting for a
 * missing parameter and exit codes. Tests that need typed input run the command on another task
 * while t.Answer supplies the lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Threading;
using garbedor.cmdlets;
using Xunit;

namespace garbedor.Tests
{
    public class HostTests
    {
        [Fact]
        public void CommandOutputReachesTheTerminalThenThePrompt()
        {
            using (var t = new TestHost())
            {
                string prompt = null;
                t.Host.OnDisplayPrompt += (p) => prompt = p;

                Assert.Equal(PipelineState.Completed, t.Run("'hello' + 'world'"));

                Assert.Contains("helloworld", t.Text.ToString());
                Assert.Contains("PS " + Environment.CurrentDirectory + ">", prompt);
            }
        }

        [Fact]
        public void SetHistoryIgnoreKeepsTheCommandOutOfTheHistoryFile()
        {
            using (var t = new TestHost())
            {
                t.Run("Set-HistoryIgnore q");
                t.Run("q");
                t.Run("'kept'");

                // Each line starts {"Command":"…", so splitting on quotes puts the command at
                // index 3: {"Command":"q",… gives "{", "Command", ":", "q".
                var commands = File.ReadAllLines(t.HistoryFile).Select(line => line.Split('"')[3]).ToArray();
                // q is left out, while the Set-HistoryIgnore command itself is kept.
                Assert.Equal(new[] { "Set-HistoryIgnore q", "'kept'" }, commands);
            }
        }

        [Fact]
        public void GetCompletionResultReturnsCommandCompletions()
        {
            using (var t = new TestHost())
            {
                var task = t.Host.CreateTask("Get-CompletionResult 'Get-Chil'");
                task.UserTask = false;
                task.DefaultOutput = false;
                CompletionResultOutput output = null;
                task.OnComplete += (result) => output = (CompletionResultOutput)result.Output[0].BaseObject;

                Assert.True(t.Host.Execute(task).Wait(TimeSpan.FromSeconds(60)));

                Assert.Contains(output.ExactCommandCompletion, c => c.CompletionText == "Get-ChildItem");

                // In "echo ab ab" the last word starts at index 8 (four letters, a space, two
                // letters, a space), so 8 is the expected position.
                t.Run("'pos=' + (Get-CompletionResult 'echo ab ab').InputCompletionPos");
                Assert.Contains("pos=8", t.Text.ToString());
            }
        }

        [Fact]
        public void ReadHostReadsTheLineTypedOnTheTerminal()
        {
            using (var t = new TestHost())
            {
                var run = System.Threading.Tasks.Task.Run(() => t.Run("'got ' + (Read-Host)"));
                t.Answer("typed");

                Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
                Assert.Contains("got typed", t.Text.ToString());
            }
        }

        [Fact]
        public void MissingMandatoryArrayParameterIsAskedOneElementAtATime()
        {
            using (var t = new TestHost())
            {
                // Get-Item without -Path prompts for Path[0], Path[1] and so on, and the empty
                // second answer ends the array.
                var run = System.Threading.Tasks.Task.Run(() => t.Run("Get-Item"));
                t.Answer(t.HistoryFile);
                t.Answer("");

                Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
                var text = t.Text.ToString();
                // Each '&' is removed from the text before the prompts are compared.
                Assert.Contains("Path[0]: " + t.HistoryFile + "\nPath[1]:\n", text.Replace("&", ""));
                // The listing's Directory header is t.Dir, the folder holding the history file.
                Assert.Contains("Directory: " + t.Dir, text);
            }
        }

        [Fact]
        public void ExitRaisesOnExitWithItsCode()
        {
            using (var t = new TestHost())
            {
                var exited = new ManualResetEventSlim();
                int code = -1;
                t.Host.OnExit += (c) => { code = c; exited.Set(); };

                t.Run("exit 3");

                Assert.True(exited.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(3, code);
            }
        }
    }
}
