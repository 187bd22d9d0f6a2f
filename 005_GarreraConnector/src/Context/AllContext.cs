/*
 * Groups the host, connector and ERP contexts behind one IContext; each property returns the
 * instance passed to the constructor, and ConnectorMain reads all three to write its startup log.
 */
#nullable enable

namespace Garrera.Connector.Context;

internal class AllContext : IContext
{
    private readonly IHostContext _hostContext;
    private readonly IConnectorContext _connectorContext;
    private readonly IGarreraErpContext _garreraErpContext;

    public AllContext(IHostContext hostContext, IConnectorContext connectorContext, IGarreraErpContext garreraErpContext)
    {
        _hostContext = hostContext;
        _connectorContext = connectorContext;
        _garreraErpContext = garreraErpContext;
    }

    public IHostContext Host => _hostContext;

    public IConnectorContext Connector => _connectorContext;

    public IGarreraErpContext GarreraErp => _garreraErpContext;
}
