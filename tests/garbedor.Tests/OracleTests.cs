/*
 * Tests input prediction in two ways. A hand-answered query source checks that a late answer for a
 * cleared line is dropped. InputPrediction over an Oracle checks predicted parameter names,
 * commands, commands after a pipe and cd targets from history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using conlib;
using garbedor.oracle;
using garbedor.PredictionResult;
using Xunit;

namespace garbedor.Tests
{
    public class OracleTests
    {
        /// <summary>
        /// Answers each query with the line and " -Verbose" when the test says so.
        /// </summary>
        class LatePrediction : IInputPredictionQuery
        {
            /// <summary>
            /// Each query's line with its still unanswered completion source, in the order queried.
            /// </summary>
            public readonly List<(string, TaskCompletionSource<IEnumerable<IPredictionItem>>)> Pending = new();

            public Task<IEnumerable<IPredictionItem>> Query(string line, CancellationToken cancelToken, bool debugOut = false)
            {
                var answer = new TaskCompletionSource<IEnumerable<IPredictionItem>>();
                Pending.Add((line, answer));
                return answer.Task;
            }

            public void AnswerAll()
            {
                foreach (var (line, answer) in Pending)
                    answer.SetResult(new IPredictionItem[] { new HeadItem(line + " -Verbose") });
                // Cleared so a later AnswerAll answers only queries made after this one.
                Pending.Clear();
            }
        }

        [Fact]
        public void APredictionThatAnswersAfterTheLineWasClearedIsDropped()
        {
            var wm = new TestWindowManager();
            var prediction = new LatePrediction();
            var edit = new EditWindow(wm, new SmallRect(0, 0, 80, 5)) { InputPrediction = prediction };
            edit.UpdateLayout();
            foreach (var c in "Get-Date")
                edit.OnKey(TestHost.Key(0, c: c));
            edit.ShowPrediction = false;
            // The line is cleared while its queries are still unanswered.
            edit.Clear();

            prediction.AnswerAll();
            // Gives a late answer time to arrive and Pump time to apply it before the empty line
            // is checked.
            Thread.Sleep(500);
            wm.Pump();
            Assert.Equal("", edit.DisplayText);

            foreach (var c in "Get-Chi")
                edit.OnKey(TestHost.Key(0, c: c));
            prediction.AnswerAll();
            // Pump runs inside the condition, so each check applies any answer that has arrived.
            TestHost.WaitFor(() => { wm.Pump(); return edit.DisplayText == "Get-Chi -Verbose"; });
        }

        [Fact]
        public void ParameterNamesAndCommandsArePredicted()
        {
            using (var t = new TestHost())
            {
                var prediction = new InputPrediction(new Oracle(t.Host, t.History), t.Text);

                // A partial parameter name, a partial command name and a partial command after a
                // pipe are queried at once.
                var parameters = prediction.Query("Get-ChildItem -Rec", CancellationToken.None);
                var commands = prediction.Query("Get-ChildI", CancellationToken.None);
                var piped = prediction.Query("Get-Date | Sort-Obj", CancellationToken.None);

                Assert.True(parameters.Wait(TimeSpan.FromSeconds(60)) && commands.Wait(TimeSpan.FromSeconds(60)) && piped.Wait(TimeSpan.FromSeconds(60)));
                Assert.Contains("Get-ChildItem -Recurse", parameters.Result.Select(i => i.Text));
                Assert.Contains("Get-ChildItem", commands.Result.Select(i => i.Text));
                Assert.Contains("Get-Date | Sort-Object", piped.Result.Select(i => i.Text));
            }
        }

        [Fact]
        public void CdPredictsTheOtherFolderCommandsRanIn()
        {
            using (var t = new TestHost())
            {
                // The history keeps folders lowercased, so the other folder's name is lowercase.
                var other = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garbedor-cd-" + Guid.NewGuid().ToString("N"))).FullName;
                t.History.Add("'in the other folder'", new ZHostCommandContext { TargetDir = other });
                // The current folder is in the history too, so the cd prediction must still offer
                // the other folder.
                t.History.Add("'in this folder'", new ZHostCommandContext { TargetDir = Environment.CurrentDirectory });
                var prediction = new InputPrediction(new Oracle(t.Host, t.History), t.Text);

                // The third argument turns on debug output, which writes "CdOracle: …" lines to
                // the terminal checked below.
                var items = prediction.Query("cd ", CancellationToken.None, true);

                Assert.True(items.Wait(TimeSpan.FromSeconds(60)));
                Assert.Contains("cd " + other, items.Result.Select(i => i.Text));
                Assert.Contains("CdOracle: cd " + other, t.Text.ToString());
            }
        }
    }
}
