/*
 * Exposes two methods to the remote side of an inspector conversation: WriteToMonitor copies a
 * message into the local monitor log, and StopInspecting unregisters this conversation's monitor
 * and disposes the conversation, which ends the connection.
 */
using Garrera.Gateway.CloudIntegration.InspectorChannel;
using Garrera.Proxy.Service;
using Garrera.Proxy.Service.Monitoring;
using System.Linq;
using System.Threading.Tasks;

namespace Garrera.Connector.Service.InspectorChannel
{
    /// <summary>
    /// 
    /// These methods are accessible to calls from the cloud socket
    /// 
    /// </summary>
    class InspectorAgentHandler : IInspectorAgentHandler
    {

        private readonly StreamJsonRpc.JsonRpc _conversation;
        private readonly OperationalContext _operationalContext;
        private readonly MonitorToInspector _monitor;

        public InspectorAgentHandler(StreamJsonRpc.JsonRpc conversation, OperationalContext operationalContext, MonitorToInspector monitor)
        {
            _conversation = conversation;
            _operationalContext = operationalContext;
            _monitor = monitor;
            // Registering here means the caller must construct the handler before the conversation
            // starts listening.
            conversation.AddLocalRpcTarget(this);
        }

        public Task WriteToMonitor(string message)
        {
            _operationalContext.Monitor.Info(message);
            return Task.CompletedTask;
        }

        public Task StopInspecting()
        {
            _operationalContext.Monitor.Info($"StopInspecting");
            // Unregistering comes first, so the monitor is removed from the manager before its
            // conversation is disposed.
            _operationalContext.MonitorManager.UnRegisterMonitor(_monitor);
            _conversation.Dispose();
            return Task.CompletedTask;
        }

    }
}
