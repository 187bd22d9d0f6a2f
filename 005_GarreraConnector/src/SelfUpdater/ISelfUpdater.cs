/*
 * Runs an asynchronous self-update described by an UpdateRequest and honors the cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garrera.Connector.SelfUpdater
{
    internal interface ISelfUpdater
    {
        Task SelfUpdateAsync(UpdateRequest updateRequest, CancellationToken cancellationToken);
    }
}
