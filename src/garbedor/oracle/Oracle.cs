/*
 * Builds the suggestion list for the typed command line from several sources and returns it
 * through a task. History and cd suggestions are computed at once. The shell host then runs a
 * completion query. When the input ends in what may be a parameter name, a second query looks up
 * that command's parameters. Each stage merges its items into a lazy sequence ordered by
 * descending probability, and the last stage completes the task with it. MergeExt supplies that
 * lazy two-way merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using System.Management.Automation;

using garbedor.cmdlets;

namespace garbedor.oracle
{
    static class MergeExt
    {
        /// <summary>
        /// Holds one look-ahead value from each source; a slot equal to default(T) counts as empty
        /// and is refilled on the next MoveNext.
        /// </summary>
        private class MergeEnumerator<T> : IEnumerator<T>
        {
            private T _V1;
            private T _V2;
            private T _Current;
            private IEnumerator<T> _E1;
            private IEnumerator<T> _E2;
            private bool _E1End;
            private bool _E2End;
            private Func<T, T, int> _Func;

            internal MergeEnumerator(IEnumerator<T> e1, IEnumerator<T> e2, Func<T, T, int> func)
            {
                this._E1 = e1;
                this._E2 = e2;
                this._Func = func;
            }

            T IEnumerator<T>.Current
            {
                get { return _Current; }
            }

            void IDisposable.Dispose()
            {
                _E1.Dispose();
                _E2.Dispose();
            }

            object System.Collections.IEnumerator.Current
            {
                get { return _Current; }
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                // Only empty slots are refilled, so the value not chosen last time waits for the
                // next comparison.
                if (object.Equals(_V1, default(T)) && !_E1End)
                {
                    _E1End = !_E1.MoveNext();
                    if (!_E1End) _V1 = _E1.Current;
                }
                if (object.Equals(_V2, default(T)) && !_E2End)
                {
                    _E2End = !_E2.MoveNext();
                    if (!_E2End) _V2 = _E2.Current;
                }

                // Once one source is spent, the other's items pass through in order; otherwise the
                // smaller one by _Func goes first, and a tie goes to the second source.
                if (_E1End && _E2End)
                    return false;
                else if (!_E1End && _E2End)
                {
                    _Current = _V1;
                    _V1 = default(T);
                    return true;
                }
                else if (_E1End && !_E2End)
                {
                    _Current = _V2;
                    _V2 = default(T);
                    return true;
                }
                else
                {
                    if (_Func(_V1, _V2) < 0)
                    {
                        _Current = _V1;
                        _V1 = default(T);
                        return true;
                    }
                    else
                    {
                        _Current = _V2;
                        _V2 = default(T);
                        return true;
                    }
                }
            }

            void System.Collections.IEnumerator.Reset()
            {
                _Current = default(T);
                _V1 = default(T);
                _V2 = default(T);
                _E1.Reset();
                _E2.Reset();
            }
        }

        private class MergeEnumerable<T> : IEnumerable<T>
        {
            private IEnumerable<T> _E1;
            private IEnumerable<T> _E2;
            private Func<T, T, int> _Func;

            internal MergeEnumerable(IEnumerable<T> e1, IEnumerable<T> e2, Func<T, T, int> func)
            {
                this._E1 = e1;
                this._E2 = e2;
                this._Func = func;
            }

            IEnumerator<T> IEnumerable<T>.GetEnumerator()
            {
                return new MergeEnumerator<T>(_E1.GetEnumerator(), _E2.GetEnumerator(), _Func);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<T>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// The merge is lazy and nothing is read until enumeration; the output is ordered only if
        /// both inputs are already ordered by func.
        /// </summary>
        public static IEnumerable<T> Merge<T>(this IEnumerable<T> e1, IEnumerable<T> e2, Func<T,T, int> func)
        {
            return new MergeEnumerable<T>(e1, e2, func);
        }
    }

    public class Oracle
    {
        private ZHost _Host;
        private HistoryOracle _HistoryOracle;
        private ChangeDirectoryOracle _CdOracle;

        public delegate void ComputeHandler(IEnumerable<PredictionItem> items);

        public Oracle(ZHost host, CommandHistory history)
        {
            this._Host = host;
            this._HistoryOracle = new HistoryOracle(history);
            this._CdOracle = new ChangeDirectoryOracle(history);
        }

        public Task<IEnumerable<PredictionItem>> Compute(Context ctx, CancellationToken cancelToken, bool debugOut)
        {
            var taskSource = new TaskCompletionSource<IEnumerable<PredictionItem>>();
            // History results are capped at 5 and computed synchronously before the shell query
            // starts.
            var historyItems = this._HistoryOracle.Compute(ctx, 5, debugOut);
            var combinedRes = (IEnumerable<PredictionItem>)historyItems;
            // cd targets from the history; null when the command is not cd.
            var cdItems = this._CdOracle.Compute(ctx, 5, debugOut);
            if (cdItems != null)
                combinedRes = combinedRes.Merge(cdItems, (v1, v2) => { return -v1.Probability.CompareTo(v2.Probability); });

                // The input is single-quoted so the shell receives it as one literal argument.
                var task = _Host.CreateTask("Get-CompletionResult " + QuoteArgument(ctx.UserInput));
                task.UserTask = false;
                task.AddToHistory = false;
                task.RunAsScript = false;
                task.DefaultOutput = false;
                task.OnComplete += (PipelineExecutionResult result) =>
                    {
                        // Cancellation is checked only after the shell query finishes, and then
                        // the task is cancelled instead of completed.
                        if (cancelToken.IsCancellationRequested)
                        {
                            Trace.Write("Prediction query cancelled\n");
                            taskSource.SetCanceled();
                            return;
                        }

                        var results = result.Output;
                        // An empty result still goes on to the next stage with the history and cd
                        // items.
                        if (results.Count == 0)
                        {
                            ContinueCompute(ctx, combinedRes, taskSource);
                            return;
                        }

                        // Only the first output object is used, cast to CompletionResultOutput.
                        var res = (CompletionResultOutput)results[0].BaseObject;
                        combinedRes = combinedRes.Merge(MergeCompletions(ctx, res), (v1, v2) => { return -v1.Probability.CompareTo(v2.Probability); });
                        ContinueCompute(ctx, combinedRes, taskSource);
                    };
                _Host.Execute(task);

            return taskSource.Task;
        }

        private void ContinueCompute(Context ctx, IEnumerable<PredictionItem> combinedRes, TaskCompletionSource<IEnumerable<PredictionItem>> taskSource)
        {
            // The parameter lookup runs only when the last token may be a parameter name;
            // otherwise the results go straight to completion.
            if (ctx.LastToken != null && ctx.LastToken.MaybeParameterName)
            {
                var task2 = _Host.CreateTask("Get-Command -Name " + QuoteArgument(ctx.CommandToken));
                task2.UserTask = false;
                task2.AddToHistory = false;
                task2.RunAsScript = false;
                task2.DefaultOutput = false;
                task2.OnComplete += (PipelineExecutionResult result) =>
                {
                    var cmdRes = result.Output;
                    if (cmdRes.Count > 0)
                    {
                        // For external programs only a trace line is written, and no parameter
                        // suggestions are added.
                        if (cmdRes[0].BaseObject.GetType() == typeof(ApplicationInfo))
                        {
                            var appInfo = (ApplicationInfo)cmdRes[0].BaseObject;
                            Trace.Write("match app " + appInfo.Definition);
                        }
                        else if (cmdRes[0].BaseObject.GetType().IsSubclassOf(typeof(CommandInfo)))
                        {
                            var c = (CommandInfo)cmdRes[0].BaseObject;
                            var newItems = new List<PredictionItem>();

                            var tok = ctx.LastToken.AsParameterName;
                            if (c.Parameters != null)
                            {
                                foreach (var kv in c.Parameters)
                                {
                                    if (kv.Key.StartsWith(tok, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // cmdPart is the input minus the last token's text: 'ls
                                        // -Re' with token '-Re' gives 'ls ', and then '-' and the
                                        // parameter name are appended.
                                        var cmdPart = ctx.UserInput.Substring(0, ctx.UserInput.Length - ctx.LastToken.Text.Length);
                                        // Probability 0 places these after any item with a
                                        // positive probability in the merge.
                                        newItems.Add(new PredictionItem { CompletionText = cmdPart + "-" + kv.Key, Probability = 0.0 });
                                    }
                                }
                                combinedRes = combinedRes.Merge(newItems, (v1, v2) => { return -v1.Probability.CompareTo(v2.Probability); });
                            }
                        }
                    }
                        ContinueCompute2(ctx, combinedRes, taskSource);
                };
                _Host.Execute(task2);
            }
            else
            {
                        ContinueCompute2(ctx, combinedRes, taskSource);
            }
        }

        private void ContinueCompute2(Context ctx, IEnumerable<PredictionItem> combinedRes, TaskCompletionSource<IEnumerable<PredictionItem>> taskSource)
        {
            // Completes the task with the lazy sequence; the merges run when the caller enumerates
            // it.
            taskSource.SetResult(combinedRes);
        }

        private static string QuoteArgument(object value)
        {
            // Null becomes an empty quoted string.
            string text = value == null ? string.Empty : value.ToString();
            var sb = new StringBuilder("'");
            foreach (char ch in text)
            {
                // Each single-quote form is doubled, which is the shell's escape inside single
                // quotes: it's becomes 'it''s'.
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    sb.Append(ch);
                sb.Append(ch);
            }
            return sb.Append('\'').ToString();
        }

        private IEnumerable<PredictionItem> MergeCompletions(Context ctx, CompletionResultOutput res)
        {
            if (res == null)
                return null;

            // Starts from an empty list and folds in each group that is present, giving one
            // sequence sorted by CompletionText when each group is sorted.
            IEnumerable<CompletionResult> merged = new List<CompletionResult>();
            if (res.ExactCommandCompletion != null)
                merged = merged.Merge(res.ExactCommandCompletion, (v1, v2) => 
                        { return v1.CompletionText.CompareTo(v2.CompletionText); });

            if (res.ExactFileCompletion != null)
                merged = merged.Merge(res.ExactFileCompletion, (v1, v2) => 
                        { return v1.CompletionText.CompareTo(v2.CompletionText); });

            if (res.FuzzyCommandCompletion != null)
                merged = merged.Merge(res.FuzzyCommandCompletion, (v1, v2) =>
                        { return v1.CompletionText.CompareTo(v2.CompletionText); });

            IEnumerable<PredictionItem> retVal = merged.Select(e =>
                {
                    string completionText;
                    if (e.ResultType == CompletionResultType.ProviderItem || e.ResultType == CompletionResultType.ProviderContainer)
                    {
                        // The text before InputCompletionPos is kept and the completion appended:
                        // 'cd Doc' with position 3 and 'Documents' gives 'cd Documents'.
                        var cmdPart = ctx.UserInput.Substring(0, res.InputCompletionPos);
                        completionText = cmdPart + e.CompletionText;
                    }
                    else
                    {
                        var cmdPart = ctx.UserInput.Substring(0, res.InputCompletionPos);
                        completionText = cmdPart + e.CompletionText;
                    }

                    // Shell completions get probability 0, so they come after history and cd items
                    // in the merge.
                    return new PredictionItem { CompletionText = completionText, Probability = 0.0 };
                });

            return retVal;
        }
    }
}
