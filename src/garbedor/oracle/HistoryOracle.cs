/*
 * Ranks past commands that contain the current input, ignoring case. Each distinct command is
 * scored by how well its recorded inputs and directories match the current ones. The top commands
 * are returned with probabilities scaled by how often each was run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using garbedor.PredictionResult;

namespace garbedor.oracle
{
    public class HistoryOracle
    {
        private CommandHistory _History;

        public HistoryOracle(CommandHistory hist)
        {
            _History = hist;
        }

        public List<PredictionItem> Compute(Context ctx, int maxItems, bool debugOut)
        {
            List<PredictionItem> items = new List<PredictionItem>();
            // History is walked newest first. Groups keep the order in which they first appear and
            // the sort is stable, so ties go to the most recently used command.
            var groupedEntries =
                from he in _History.Entries.Reverse()
                where he.Command.IndexOf(ctx.UserInput, 0, he.Command.Length, StringComparison.OrdinalIgnoreCase) != -1
                group he by he.Command into hg
                orderby
                    hg.Sum(he => 
                        {
                            double dirWeight = 1.0;
                            // Runs from the same target directory count five times as much.
                            if (he.TargetDir.CompareTo(ctx.TargetDir) == 0)
                                dirWeight = 5.0;

                            // Example for 'gi' typed in the same folder: an entry typed as 'gi'
                            // scores 25, one typed as 'git' scores min(2,4)*5 = 10, and one with
                            // no recorded input scores 1.
                            if (he.UserInput == null)
                                return 1.0;
                            else if (he.UserInput.Length == 0 || ctx.UserInput.Length == 0)
                                return dirWeight;
                            else if (String.Compare(he.UserInput, ctx.UserInput, true) == 0)
                                return 5.0 * dirWeight;
                            else if (he.UserInput.StartsWith(ctx.UserInput, StringComparison.OrdinalIgnoreCase))
                                return Math.Min(ctx.UserInput.Length, 4.0) * dirWeight; 
                            else
                                return dirWeight;
                        })
                descending
                select hg;
            
            int count = 0;
            double totalWeigth = 0;
            double maxWeigth = 0;
            foreach (var hg in groupedEntries)
            {
                // At most maxItems items are returned, each counted toward max and total.
                if (count >= maxItems)
                    break;
                // Probability starts as the run count, not the ranking score.
                var item = new PredictionItem
                {
                    CompletionText = hg.Key,
                    Probability = hg.Count()
                };
                items.Add(item);

                maxWeigth = Math.Max(item.Probability, maxWeigth);
                totalWeigth += item.Probability;
                ++count;
            }

            System.Diagnostics.Trace.WriteLine(string.Format("HistoryOracle: total weigth {0}, max weight {1}", totalWeigth, maxWeigth));
            foreach (var item in items)
            {
                var rawWeight = item.Probability;
                // Scales to 0.6..1.0 against the most-run command kept: run counts 3 and 1 give
                // 1.0 and about 0.73.
                item.Probability = (0.6 + 0.4 * item.Probability / maxWeigth);
                if (debugOut)
                    ctx.DebugTerm.WriteLine(string.Format("HistoryOracle {0} rw={1} aw={2}", item.CompletionText, rawWeight, item.Probability));
            }
            return items;
        }
    }
}
