/*
 * Logs each call and answers a ping with the ERP server name, this machine's name, the connector's
 * file and informational versions, and its proxy id.
 */
using System.Threading.Tasks;
using Garrera.Connector.Context;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;

namespace Garrera.Connector.DataChannel.Handlers
{
    internal class PingConnectorHandler : IPingConnectorHandler
    {
        private readonly IProxyMonitor _monitor;
        private readonly IContext _context;

        public PingConnectorHandler(IProxyMonitor monitor, IContext context)
        {
            _monitor = monitor;
            _context = context;
        }

        public Task<PingReply> PingConnector(PingCommand cmd)
        {
            _monitor.Request("PingConnectorHandler called.");
            // IsOnline is set to true with no check; reaching this code is what the reply reports.
            return Task.FromResult(new PingReply
            {
                GarreraServerName = _context.GarreraErp.GarreraErpServerName,
                ProxyServerName = System.Environment.MachineName,
                ProxyPublishVersion = _context.Connector.AssemblyFileVersion,
                InformationalAssemblyVersion = _context.Connector.AssemblyInformationalVersion,
                UIdProxy = _context.Connector.Identification.UidProxy,
                IsOnline = true
            });
        }
    }
}
