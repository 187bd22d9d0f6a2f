/*
 * Contract for a worker that runs, retries data, and exposes an awaitable EndBusy task.
 */
using System.Threading.Tasks;

namespace Garrera.Proxy.Service
{
    interface IWorker
    {
        void Run();
        Task EndBusy();
        void RetryData();
    }
}
