/*
 * Logs the request, then runs the SQL script carried by the command against the database named in
 * the request context, through a management repository built for that database, and returns the
 * repository's reply.
 */
using System.Threading.Tasks;
using Garrera.Connector.Repos;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Gateway.CloudContracts.Garrera5Commands;

namespace Garrera.Connector.DataChannel.Handlers
{
    internal class PlaceStoredProcedureHandler : IPlaceStoredProcedureHandler
    {
        private readonly IRepositoryFactory _repositoryFactory;
        private readonly IProxyMonitor _monitor;

        public PlaceStoredProcedureHandler(IRepositoryFactory repositoryFactory, IProxyMonitor monitor)
        {
            _repositoryFactory = repositoryFactory;
            _monitor = monitor;
        }

        public Task<PlaceStoredProcedureReply> PlaceStoredProcedure(PlaceStoredProcedureCommand cmd, PlaceStoredProcedureContext context)
        {
            _monitor.Request($"{nameof(PlaceStoredProcedureHandler)} called. Placing stored proc {cmd.Name} on database: {context.DatabaseName}");
            // The repository is disposed when the method returns, after ExecuteSqlScript has
            // finished and its reply is already held in the completed task.
            using var managementRepo = _repositoryFactory.BuildManagementRepoForAdmin(context.DatabaseName, _monitor);
            return Task.FromResult(managementRepo.ExecuteSqlScript(cmd));
        }
    }
}
