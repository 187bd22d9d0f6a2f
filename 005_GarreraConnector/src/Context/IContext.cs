/*
 * Gathers the host, connector and ERP contexts behind one object.
 */
namespace Garrera.Connector.Context
{
    internal interface IContext
    {
        IHostContext Host { get; }
        IConnectorContext Connector { get; }
        IGarreraErpContext GarreraErp { get; }
    }
}
