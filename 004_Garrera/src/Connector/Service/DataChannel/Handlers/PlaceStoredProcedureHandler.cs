/*
 * Runs the SQL script from the command against the database named in the context, through a
 * management repo. The repo is built per call and disposed once ExecuteSqlScript has produced its
 * reply. The reply is returned as a completed task.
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
            _monitor.Request("PlaceStoredProcedureHandler called. Placing stored proc " + cmd.Name + " on database: " + context.DatabaseName);

            using (var repo = _repositoryFactory.BuildManagementRepoForAdmin(context.DatabaseName, _monitor))
            {
                // ExecuteSqlScript receives the whole command, not just its name, and runs before
                // the repo is disposed.
                return Task.FromResult(repo.ExecuteSqlScript(cmd));
            }
        }
    }
}
