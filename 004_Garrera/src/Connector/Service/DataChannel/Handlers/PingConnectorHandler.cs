/*
 * Answers a ping with the echoed message and identifying details about the server and the proxy.
 * When the command asks for it, the reply is delayed first.
 */
using System;
using System.Threading.Tasks;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Proxy.Service;

namespace Garrera.Connector.Service.DataChannel.Handlers
{
    internal class PingConnectorHandler : IPingConnectorHandler
    {
        private readonly IProxyMonitor _monitor;

        public PingConnectorHandler(IProxyMonitor monitor)
        {
            _monitor = monitor;
        }

        public async Task<PingReply> PingConnector(PingCommand cmd)
        {
            _monitor.Request("PingConnectorHandler called.");

            // A SleepTime of zero skips the delay completely. Any other value is passed to
            // Task.Delay as it is.
            if (cmd.SleepTime != 0) await Task.Delay(cmd.SleepTime);

            return new PingReply
            {
                Melding = cmd.Melding,
                GarreraServerName = Bootstrap.Instance.GarreraServerName,
                ProxyServerName = Environment.MachineName,
                ProxyPublishVersion = Bootstrap.Instance.ProxyPublishVersion,
                InformationalAssemblyVersion = Bootstrap.Instance.InformationalAssemblyVersion,
                UIdProxy = Bootstrap.Instance.UidProxyFromRegistry
            };
        }
    }
}
