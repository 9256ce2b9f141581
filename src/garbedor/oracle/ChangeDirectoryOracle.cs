using System;
using System.Collections.Generic;
using System.Linq;

namespace garbedor.oracle
{
    /// <summary>
    /// Predicts likely cd targets by reading the command history. It only reads entries and never
    /// changes the history.
    /// </summary>
    public class ChangeDirectoryOracle
    {
        public ChangeDirectoryOracle(CommandHistory hist)
        {
            _History = hist;
        }

        /// <summary>
        /// Compute a probability estimation of the target directory the user might want to navigate to
        /// given his current command and working directory.
        /// </summary>
        public List<PredictionItem> Compute(Context ctx, int maxItems, bool debugOut)
        {
            // Our result table. Sub directory names are keys, occurence counts are values
            var outTable = new Dictionary<string,int>();
            // Tracks the number of we found to be incorrect against the current directory because the
            // target dir doesn't exist
            var incorectTbl = new Dictionary<string,int>();

            // We're gonna search history bottom-to-top
            var enumer = _History.Entries.Reverse();
            
            // Only if the user is commanding cd will we even try to predict something.
            if (!IsCdCommand(ctx) )
                return null;

            // The scan starts in ScanEqual, so the newest run of entries whose directory equals
            // the current one is skipped before any candidate is taken.
            var st = ScanState.ScanEqual;

            foreach (var histEntry in enumer)
            {
                switch (st)
                {
                    case ScanState.ScanEqual:
                        {   // "Track White-space" until the a command failes to match te current directory...
                            // This comparison ignores case. The history stores target directories
                            // lowercased.
                            if (string.Compare(histEntry.TargetDir, ctx.TargetDir, true) == 0)
                                continue;
                            break;
                        }

                    case ScanState.ScanNonEqual:
                        {   // Skip, if the entry doesn't match
                            // In ScanNonEqual, only entries whose directory matches the current
                            // one get past this check.
                            if (string.Compare(histEntry.TargetDir, ctx.TargetDir, true) != 0)
                                continue;
                            break;      // don't change state 
                        }
                }

                // cd entries, including pseudo ones, supply no candidates; only other commands do.
                if (histEntry.Tokens.Length == 0 || string.Compare(histEntry.Tokens[0].Text, "cd") != 0)
                {
                    // find target directory candidate
                    // supplied target dir might be a relative path.
                    // it might as well be an absolute path.

                    var target = histEntry.TargetDir.ToLower();

                    int x;
                    // A directory already found missing is skipped without checking the disk
                    // again.
                    if (!incorectTbl.TryGetValue(target, out x))
                    {
                        if (System.IO.Path.IsPathRooted(target))
                        {
                            var test = System.IO.Path.Combine(histEntry.TargetDir, target);
                            if (!System.IO.Directory.Exists(test))
                            {
                                incorectTbl.Add(target, 1);
                                continue;
                            }
                        }

                        // found path is indeed valid
                        // cound whether it already exists
                        if (outTable.TryGetValue(target, out x))
                            outTable[target] = x + 1;
                        else
                        {
                            // add only as long as we have enough space in our list
                            if (outTable.Count < maxItems)
                                outTable.Add(target, 1);
                        }

                        // Each accepted candidate flips the scan state, so the next candidate must
                        // first pass the opposite match condition.
                        st = st == ScanState.ScanNonEqual ? ScanState.ScanEqual : ScanState.ScanNonEqual;
                    }
                }
            }

            // Prepare out put
            var _out = new List<PredictionItem>();

            // The sum covers only the kept entries. With counts 3 and 1 the sum is 4, giving
            // weights of 3/4 and 1/4. If the table is empty, the division loop never runs.
            int sum = 0;
            foreach (var item in outTable)
            {
                var p = new PredictionItem
                {
                    CompletionText = ctx.CommandToken + " " + item.Key,
                    Probability = item.Value
                };

                _out.Add(p);

                sum += item.Value;
            }

            // Compute the probability
            foreach (var p in _out)
                p.Probability = p.Probability / sum;

            // debug out
            if (debugOut)
            {
                foreach (var p in _out)
                    ctx.DebugTerm.WriteLine(string.Format("CdOracle: {0} {1}", p.CompletionText, p.Probability));
            }

            // An empty list means no candidate qualified; null means the command was not cd.
            return _out;
        }

        private IEnumerable<ChangeDirEntry> GetDirectoryChanges(string currentDir, string userInput, bool debugOut)
        {
            // instance -> currirDir
            var directories = new Dictionary<Guid, string>();
            var dirChange = new List<ChangeDirEntry>();

            // We're gonna search history bottom-to-top
            var enumer = _History.Entries.Reverse();

            var dir = currentDir.ToLower();
            directories.Add(_History.Instance, currentDir);
            foreach (var histEntry in enumer)
            {
                if (histEntry.Tokens.Length > 0 && string.Compare(histEntry.Tokens[0].Text, "cd") == 0)
                {
                }
                else
                {
                    string currentDirInInstance;
                    directories.TryGetValue(histEntry.Instance, out currentDirInInstance);

                    if (histEntry.TargetDir.ToLower().CompareTo(dir) != 0)
                    {
                        dirChange.Add(new ChangeDirEntry {CurrentDir = dir, PrevDir = histEntry.TargetDir, Time = histEntry.Time});
                        dir = histEntry.TargetDir.ToLower();
                    }
                }
            }

            return null;
        }

        private bool IsCdCommand(Context ctx)
        {
            // Only the command token decides, compared without regard to case.
            if (0 == string.Compare(ctx.CommandToken, "cd", true))
                return true;

            return false;
        }

        private struct ChangeDirEntry
        {
            public string CurrentDir;
            public string PrevDir;
            public DateTime Time;
        }

        private enum ScanState
        {
            ScanEqual,
            ScanNonEqual
        };

        private CommandHistory _History;
    }
}
