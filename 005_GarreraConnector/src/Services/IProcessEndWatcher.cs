using System.Threading;

namespace Garrera.Connector.Services
{
    internal interface IProcessEndWatcher
    {
        CancellationToken CancellelationToken { get; }

        void WatchProcess();
    }
}
