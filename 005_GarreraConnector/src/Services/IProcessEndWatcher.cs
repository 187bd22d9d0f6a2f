/*
 * Watches a process and exposes a cancellation token to the code that consumes it.
 */
using System.Threading;

namespace Garrera.Connector.Services
{
    internal interface IProcessEndWatcher
    {
        CancellationToken CancellationToken { get; }

        void WatchProcess();
    }
}
