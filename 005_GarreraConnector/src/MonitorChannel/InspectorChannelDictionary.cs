/*
 * Tracks open inspector channels as a concurrent dictionary keyed by a fresh Guid per channel, and
 * creates, starts and stops InspectorChannelAgentHandler instances. StartMonitorChannel builds a
 * handler through the Autofac factory, stores it under its Guid and starts its retry loop without
 * awaiting it. The handler later removes its own entry by calling UnregisterDataChannel with that
 * Guid. BocasConversationRetryToken must be set before the first start, because every handler
 * receives it. Disposing stops every channel still stored.
 */
using static Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Garrera.Connector.MonitorChannel
{
    internal class InspectorChannelDictionary : ConcurrentDictionary<Guid, InspectorChannelAgentHandler>, IDisposable
    {
        private readonly InspectorChannelAgentHandler.Factory _monitorChannelFactory;

        public InspectorChannelDictionary(InspectorChannelAgentHandler.Factory monitorChannelFactory)
        {
            _monitorChannelFactory = monitorChannelFactory;
        }

        /// <summary>
        /// Declared non-null but starts unset; each handler created later gets whichever source is
        /// assigned at that moment.
        /// </summary>
        public CancellationTokenSource BocasConversationRetryToken { get; set; } = null!;
        public void StartMonitorChannel(AskForAgentInspection connectionToOpen,
                                        IMonitorManager monitorManager)
        {
            var uniqueIdentifier = Guid.NewGuid();
            var monitorChannel = _monitorChannelFactory.Invoke(uniqueIdentifier,
                                            connectionToOpen,
                                            BocasConversationRetryToken,
                                            UnregisterDataChannel);

            // Stored before the connect loop starts, so the entry exists by the time the handler
            // can unregister it.
            _ = RegisterMonitorChannelFromWebSocketConnection(uniqueIdentifier, monitorChannel);
            
            _ = monitorChannel.ConnectAndStartTalkWithRetryAsync(monitorManager);
        }

        private bool RegisterMonitorChannelFromWebSocketConnection(Guid uniqueIdentifier, InspectorChannelAgentHandler monitorChannel)
        {
            return TryAdd(uniqueIdentifier, monitorChannel);
        }

        public void UnregisterDataChannel(Guid uniqueIdentifier)
        {
            _ = TryRemove(uniqueIdentifier, out _);
        }

        public void CloseAllRunningMonitorChannels()
        {
            // Copies the values first, so handlers that remove themselves while StopComms runs do
            // not change the loop's input; the handlers remove the entries, not this method.
            var inspectorChannels = ToArray().Select(kvp => kvp.Value).ToArray();
            foreach (var inspectorChannel in inspectorChannels)
            {
                inspectorChannel.StopComms();
            }
        }

        #region disposables
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CloseAllRunningMonitorChannels();
                }
                // The flag turns repeated Dispose calls into a no-op.
                disposedValue = true;
            }
        }
                
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
