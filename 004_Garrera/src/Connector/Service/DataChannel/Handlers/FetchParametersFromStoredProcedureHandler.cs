/*
 * Reads a stored procedure's parameters from the database named in the context. A management repo
 * is built for that database, asked for the parameters of the named procedure through
 * FetchParameters2, and disposed when the using block ends. The result comes back as an already
 * completed task.
 */
using System.Threading.Tasks;
using Garrera.Connector.Service.Repos;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Proxy.Service.Repos;
using Garrera.Proxy.Service.Services;

namespace Garrera.Connector.Service.DataChannel.Handlers
{
    internal class FetchParametersFromStoredProcedureHandler : IFetchParametersFromStoredProcedureHandler
    {
        private readonly IRepositoryFactory _repositoryFactory;
        private readonly IProxyMonitor _monitor;

        public FetchParametersFromStoredProcedureHandler(IRepositoryFactory repositoryFactory, IProxyMonitor monitor)
        {
            _repositoryFactory = repositoryFactory;
            _monitor = monitor;
        }

        public Task<FetchParametersFromStoredProcedureReply> FetchParametersFromStoredProcedure(FetchParametersFromStoredProcedureCommand cmd, FetchParametersFromStoredProcedureContext context)
        {
            _monitor.Request("FetchParametersFromStoredProcedureHandler called. Catching parameter types for: " + cmd.Name);

            using (var repo = _repositoryFactory.BuildManagementRepoForAdmin(context.DatabaseName, _monitor))
            {
                // FetchParameters2 runs and its result is captured before the using block disposes
                // the repo, so the repo is never used after disposal.
                return Task.FromResult(repo.FetchParameters2(cmd.Name));
            }

        }
    }
}
