/*
 * Runs an unknown command and a Write-Error as user commands, then a helper task with UserTask and
 * DefaultOutput off. It checks which error text reaches the terminal and in what colour.
 */
using System;
using System.Linq;
using Xunit;

namespace garbedor.Tests
{
    public class ErrorTests
    {
        [Fact]
        public void UserCommandErrorsReachTheTerminalInRedButHelperTaskErrorsDoNot()
        {
            using (var t = new TestHost())
            {
                t.Run("nosuchcmd");
                t.Run("Write-Error boom");
                var helper = t.Host.CreateTask("Write-Error helper-error");
                helper.UserTask = false;
                helper.DefaultOutput = false;
                Assert.True(t.Host.Execute(helper).Wait(TimeSpan.FromSeconds(60)));

                var rows = Enumerable.Range(0, t.Text.LineCount).Select(t.Text.GetLineByIndex).ToList();
                var failure = rows.Single(row => new string(row.Select(c => c.Char.UnicodeChar).ToArray()).Contains("The term 'nosuchcmd' is not recognized"));
                // The foreground is the cell attribute's low four bits, so the row's first cell
                // must carry Red, 12.
                Assert.Equal((int)ConsoleColor.Red, failure[0].Attributes & 0xF);
                Assert.Contains("boom", t.Text.ToString());
                Assert.DoesNotContain("helper-error", t.Text.ToString());
            }
        }
    }
}
