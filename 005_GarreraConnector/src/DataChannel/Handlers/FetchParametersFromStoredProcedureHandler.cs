/*
 * Logs the request, then looks up the parameter definitions of the named stored procedure in the
 * database named by the request context and returns them as the reply.
 */
using System.Threading.Tasks;
using Garrera.Connector.Repos;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Connector.Services;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using CloudContracts.Garrera5Commands;
using System.Runtime.CompilerServices;

namespace Garrera.Connector.DataChannel.Handlers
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
            // The using declaration disposes the repository only when the method returns, after
            // FetchParameters2 has already produced the reply; all of the work runs synchronously.
            using var managementRepo = _repositoryFactory.BuildManagementRepoForAdmin(context.DatabaseName, _monitor);
            return Task.FromResult(managementRepo.FetchParameters2(cmd.Name));
        }
    }
}
