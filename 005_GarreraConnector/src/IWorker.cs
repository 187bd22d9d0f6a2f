/*
 * A unit of work with a synchronous and an asynchronous entry point, both taking a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garrera.Connector
{
    internal interface IWorker
    {
        void Run(CancellationToken cancellationToken);
        Task RunAsync(CancellationToken cancellationToken);
    }
}
