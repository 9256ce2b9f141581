/*
 * Adapts the oracle to the console's prediction interface: each query builds a Context from the
 * typed text and the current directory, runs the oracle, and wraps its items for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using conlib;
using garbedor.oracle;

namespace garbedor
{
	public class InputPrediction : IInputPredictionQuery 
	{
		private Oracle _Oracle;
		private ITextTerminal _DebugTerm;

		public InputPrediction(Oracle oracle, ITextTerminal debugTerm)
		{
			this._Oracle = oracle;
            this._DebugTerm = debugTerm;
		}

		public Task<IEnumerable<IPredictionItem>> Query(string userInput, CancellationToken cancelToken, bool debugOut = false)
		{
			var ctx = new Context();
			ctx.UserInput = userInput;
			ctx.TargetDir = Environment.CurrentDirectory;
            ctx.DebugTerm = this._DebugTerm;

			var oracleTask = _Oracle.Compute(ctx, cancelToken, debugOut);
            var resultTask = oracleTask.ContinueWith((System.Threading.Tasks.Task<IEnumerable<PredictionItem>> res) =>
            {
                IEnumerable<PredictionItem> items;
                // A cancelled query or a null oracle result yields null instead of a list.
                if (cancelToken.IsCancellationRequested || res.Result == null)
                    return null; // throw away

                items = res.Result;
                var enItems = items.GetEnumerator();
                // If the top suggestion does not start with the typed text, the typed text itself
                // is put first: 'gi' with top item 'cd git' gives 'gi', then 'cd git'.
                if (enItems.MoveNext() && !enItems.Current.CompletionText.StartsWith(ctx.UserInput))
                {
                    items = new PredictionItem[] { new PredictionItem { CompletionText = ctx.UserInput } }.Concat(items);
                }
                return items.Select(x => new PredictionResult.PredictionItem(x) as IPredictionItem);
            });
            return resultTask;
		}
	}
}
