/*
 * Wires an ExecuteQueryRepo with console monitoring, a connection factory built from the given
 * access codes, and newly created caches and locks, then runs CallStoredProcedureCommand objects
 * against it. Every query uses a fixed CallDatabaseContext for database "Demoart" and user
 * "TestUser". SetupQueryExecuter must be called before Run, because Run uses the executer that it
 * creates.
 */
using Garrera.Connector.Context;
using Garrera.Connector.DataChannel;
using Garrera.Connector.Repos;
using Garrera.Connector.Repos.DataAccess;
using Garrera.Connector.Services;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using static Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Microsoft.Extensions.Configuration;
using Garrera.Connector.Monitoring;

namespace Garrera.Connector.Tests;

public class QueryTestRunner
{
    private readonly IConfiguration _configuration;
    private readonly SetAccess _accesscodes;
    private readonly IContext _context;
    private readonly DataChannelFromConnectorToPuerto _dataChannelConnectorToPuerto;
    private readonly CallDatabaseContext _callDatabaseContext;
    private ExecuteQueryRepo _executer;

    private QueryTestRunner(IConfiguration configuration, SetAccess accesscodes, IContext context, DataChannelFromConnectorToPuerto dataChannelToPuerto)
    {
        _configuration = configuration;
        _accesscodes = accesscodes;
        _context = context;
        _dataChannelConnectorToPuerto = dataChannelToPuerto;

        // This fixed database and user apply to every Run call.
        _callDatabaseContext = new CallDatabaseContext()
        {
            DatabaseName = "Demoart",
            Garrera5User = "TestUser"
        };
    }

    public void SetupQueryExecuter()
    {
        IProxyMonitor monitor = new MonitorToConsole(_configuration);

        IImageResizer resizer = new ImageResizer(_configuration, monitor);
        var factory = new ConnectionFactoryFromBocas(monitor, _configuration, _context);
        // The factory gets both the access code set and its AuthenticationString before it is
        // handed to the repository factory.
        factory.SetAccesscode(_accesscodes);
        factory.SetAuthenticationString(_accesscodes.AuthenticationString);

        IRepositoryFactory repofactory = new RepositoryFactory(factory);
        IAdministratieLocks locks = new AdministratieLocks();
        // Every setup call creates new lock and cache service instances and replaces any previous
        // executer.
        IGarreraUserRightsCacheService garreraUserRightsCacheService = new GarreraUserRightsCacheService(repofactory, monitor);
        IVrijeRubriekenCacheService vrijeRubriekenCacheService = new VrijeRubriekenCacheService(monitor);
        IVrijeRubriekenCacheServiceV2 vrijeRubriekenCacheServiceV2 = new VrijeRubriekenCacheServiceV2(monitor);
        IVastegegevensCacheService vastegegevensCacheService = new VastegegevensCacheService(monitor);

        _executer = new ExecuteQueryRepo(repofactory, locks, garreraUserRightsCacheService, vrijeRubriekenCacheService, vrijeRubriekenCacheServiceV2, vastegegevensCacheService, monitor, resizer, _context, _dataChannelConnectorToPuerto);
    }

    public CallStoredProcedureReply Run(CallStoredProcedureCommand cmd)
    {
        // ExecuteQuery delivers its reply through the out parameter, which Run returns as is.
        _executer.ExecuteQuery(_callDatabaseContext, cmd, out var reply);
        return reply;
    }
}
