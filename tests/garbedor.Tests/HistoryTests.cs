/*
 * Checks CommandHistory against its file: loading older entries, inserting pseudo cd commands on
 * folder changes, and keeping entries when two instances append to one file. Each test uses a
 * fresh temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using conlib;
using Xunit;

namespace garbedor.Tests
{
    public class HistoryTests
    {
        static string[] Commands(IHistoryProvider history)
        {
            return Enumerable.Range(0, history.Count).Select(i => history[i]).ToArray();
        }

        [Fact]
        public void EntriesWithoutTokensAreUpgradedAndFolderChangesGetAPseudoCd()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory("garbedor").FullName, "ps.history");
            // One JSON line with Command and TargetDir but no Tokens; "\/" is the JSON escape for
            // "/".
            File.WriteAllText(file, "{\"Command\":\"Get-Date\",\"TargetDir\":\"\\/tmp\"}\r\n");

            var history = new CommandHistory(file);
            history.Add("'a'", new ZHostCommandContext { TargetDir = "/one" });
            history.Add("'b'", new ZHostCommandContext { TargetDir = "/two" });
            history.Add("'c'", new ZHostCommandContext { TargetDir = "/two" });

            Assert.True(File.Exists(file + ".bak"));
            Assert.All(history.Entries, e => Assert.NotNull(e.Tokens));
            // Only the switch from /one to /two between 'a' and 'b' adds a pseudo cd; 'c' stays in
            // /two and adds none.
            Assert.Equal(new[] { "Get-Date", "'a'", "cd /two", "'b'", "'c'" }, Commands(history));
            Assert.Equal(Commands(history), Commands(new CommandHistory(file)));
        }

        [Fact]
        public void TwoInstancesSharingTheFileKeepEachOthersEntries()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory("garbedor").FullName, "ps.history");
            var first = new CommandHistory(file);
            var second = new CommandHistory(file);

            first.Add("'a'", new ZHostCommandContext { TargetDir = "/one" });
            second.Add("'b'", new ZHostCommandContext { TargetDir = "/one" });

            // A third instance reads the file, so neither Add may overwrite the other's line.
            Assert.Equal(new[] { "'a'", "'b'" }, Commands(new CommandHistory(file)));
        }
    }
}
