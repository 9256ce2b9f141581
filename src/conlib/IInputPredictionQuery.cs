/*
 * Declares an asynchronous, cancellable query that turns an input line into prediction items, with
 * optional debug output.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace conlib
{
    public interface IInputPredictionQuery
    {
        Task<IEnumerable<IPredictionItem>> Query(string line, CancellationToken cancelToken, bool debugOut = false);
    }
}
