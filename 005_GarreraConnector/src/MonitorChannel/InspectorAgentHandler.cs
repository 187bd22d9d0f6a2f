/*
 * Handles calls that arrive from the remote inspector over a JSON-RPC connection. Incoming text
 * goes to the connector's own monitor at info level. A stop request unregisters the given
 * inspector monitor and closes the connection.
 */
using System.Threading.Tasks;
using Garrera.Connector.Monitoring;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.InspectorChannel;
using StreamJsonRpc;

namespace Garrera.Connector.MonitorChannel
{
    internal class InspectorAgentHandler : IInspectorAgentHandler
    {
        private readonly JsonRpc _conversation;
        private OperationalContext _operationalContext;
        private MonitorToInspector _monitor;

        public InspectorAgentHandler(JsonRpc conversation, OperationalContext operationalContext, MonitorToInspector monitor)
        {
            this._conversation = conversation;
            _operationalContext = operationalContext;
            _monitor = monitor;
            // Registers this object's public methods as handlers for incoming requests on the
            // connection.
            conversation.AddLocalRpcTarget(this);
        }

        public Task WriteToMonitor(string message)
        {
            _operationalContext.Monitor.Info(message);
            return Task.CompletedTask;
        }

        public Task StopInspecting()
        {
            _operationalContext.Monitor.Info("StopInspecting");
            _operationalContext.MonitorManager.UnRegisterMonitor(_monitor);
            // Ends the connection, which MonitorToInspector's sender loop checks for before
            // sending each item.
            _conversation.Dispose();
            return Task.CompletedTask;
        }
    }
}
