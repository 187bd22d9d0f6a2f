/*
 * Runs a CallStoredProcedureCommand against a database for tests. The constructor fixes the call
 * context to one database and one user. SetupQueryExecuter then wires monitoring, the connection
 * factory, the repositories and the caches into an ExecuteQueryRepo. Run passes a command through
 * that repo and returns the reply.
 */
using Garrera.Connector.Service.Repos;
using Garrera.Connector.Service.Services;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Proxy.Service.Handlers;
using Garrera.Proxy.Service.Monitoring;
using Garrera.Proxy.Service.Repos;
using Garrera.Proxy.Service.Repos.DataAccess;
using Garrera.Proxy.Service.Services;
using Microsoft.Extensions.Configuration;

namespace Garrera.Connector.Service.Tests
{
    public class QueryTestRunner
    {
        private readonly IConfiguration _configuration;
        private readonly SetAccess _accesscodes;
        private readonly CallDatabaseContext _context;
        private ExecuteQueryRepo _executer;

        public QueryTestRunner(IConfiguration configuration, SetAccess accesscodes)
        {
            _configuration = configuration;
            _accesscodes = accesscodes;
            _context = new CallDatabaseContext
            {
                DatabaseName = "Demoart",
                Garrera5User = "TestGebruiker"
            };
        }

        /// <summary>
        /// Must be called before Run, because Run otherwise dereferences a null _executer.
        /// Bootstrap.Initialize runs before any factory or cache is built. The access codes are
        /// applied to the connection factory before RepositoryFactory wraps it.
        /// </summary>
        public void SetupQueryExecuter()
        {
            // Monitoring
            IProxyMonitor monitor = new MonitorToConsole(_configuration);
            Proxy.Service.Bootstrap.Initialize(monitor, _configuration);

            // Datalaag
            ConnectionFactoryFromBocas factory = new ConnectionFactoryFromBocas(monitor, _configuration);
            factory.SetAccesscode(_accesscodes);
            factory.SetAuthenticationString(_accesscodes.AuthenticationString);
            RepositoryFactory repositoryFactory = new RepositoryFactory(factory);

            // Services
            IAdministratieLocks locks = new AdministratieLocks();

            GarreraUserRightsCacheService rights = new GarreraUserRightsCacheService(repositoryFactory, monitor);
            VrijeRubriekenCacheService rubrieken = new VrijeRubriekenCacheService(monitor);
            VastegegevensCacheService vastegegevens = new VastegegevensCacheService(monitor);

            _executer = new ExecuteQueryRepo(repositoryFactory, locks, rights, rubrieken, vastegegevens, monitor);
        }

        public CallStoredProcedureReply Run(CallStoredProcedureCommand cmd)
        {
            // The return value of ExecuteQuery is discarded; only the out reply is returned.
            _executer.ExecuteQuery(_context, cmd, out CallStoredProcedureReply result);
            return result;
        }
    }
}
