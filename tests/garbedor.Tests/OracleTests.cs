using System;
using System.IO;
using System.Linq;
using System.Threading;
using garbedor.oracle;
using Xunit;

namespace garbedor.Tests
{
    public class OracleTests
    {
        [Fact]
        public void ParameterNamesAndCommandsArePredicted()
        {
            using (var t = new TestHost())
            {
                var prediction = new InputPrediction(new Oracle(t.Host, t.History), t.Text);

                var parameters = prediction.Query("Get-ChildItem -Rec", CancellationToken.None);
                var commands = prediction.Query("Get-ChildI", CancellationToken.None);

                Assert.True(parameters.Wait(TimeSpan.FromSeconds(60)) && commands.Wait(TimeSpan.FromSeconds(60)));
                Assert.Contains("Get-ChildItem -Recurse", parameters.Result.Select(i => i.Text));
                Assert.Contains("Get-ChildItem", commands.Result.Select(i => i.Text));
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
                t.History.Add("'in this folder'", new ZHostCommandContext { TargetDir = Environment.CurrentDirectory });
                var prediction = new InputPrediction(new Oracle(t.Host, t.History), t.Text);

                var items = prediction.Query("cd ", CancellationToken.None, true);

                Assert.True(items.Wait(TimeSpan.FromSeconds(60)));
                Assert.Contains("cd " + other, items.Result.Select(i => i.Text));
                Assert.Contains("CdOracle: cd " + other, t.Text.ToString());
            }
        }
    }
}
