/*
 * Holds the running inspector channels, keyed by a fresh Guid. It follows the same lifecycle as
 * DataChannelsToPuerto. StartMonitorChannel builds an InspectorChannelAgentHandler through its
 * factory, passes UnregisterDataChannel as the removal callback, registers it, and starts its
 * connect loop with the given monitor manager without awaiting it. Closing or disposing calls
 * StopComms on a snapshot of the entries.
 */
using System;
using System.Collections.Concurrent;

using System.Linq;

using Garrera.Connector.Service;
using Garrera.Connector.Service.InspectorChannel;
using Garrera.Gateway.CloudContracts.SocketFrames;
using System.Threading;
using Garrera.Gateway.CloudIntegration;

namespace Garrera.Connector.Service.DataChannel
{
    class InspectorChannelDictionary : ConcurrentDictionary<Guid, InspectorChannelAgentHandler>, IDisposable
    {
        private readonly InspectorChannelAgentHandler.Factory _monitorChannelFactory;

        public InspectorChannelDictionary(InspectorChannelAgentHandler.Factory monitorChannelFactory)
        {
            _monitorChannelFactory = monitorChannelFactory;

        }

        /// <summary>
        /// Read when each channel is started and passed to the factory unchanged, so it should be
        /// set before StartMonitorChannel is called.
        /// </summary>
        public CancellationTokenSource BocasConversationRetryToken { get; set; }

        public void StartMonitorChannel(AskForAgentInspection connectionToOpen, IMonitorManager monitorManager)
        {
            var uniqueIdentifier = Guid.NewGuid();
            var monitorChannelFromConnectorToPuerto = _monitorChannelFactory(uniqueIdentifier, connectionToOpen, BocasConversationRetryToken, UnregisterDataChannel);
            // Added to the dictionary before the loop starts, so the channel's unregister callback
            // can find its entry.
            RegisterMonitorChannelFromWebSocketConnection(uniqueIdentifier, monitorChannelFromConnectorToPuerto);
            // Fire-and-forget: the returned task is not observed here.
            monitorChannelFromConnectorToPuerto.ConnectAndStartTalkWithRetryAsync(monitorManager);
        }

        private bool RegisterMonitorChannelFromWebSocketConnection(Guid uniqueIdentifier, InspectorChannelAgentHandler monitorChannel)
        {
            return TryAdd(uniqueIdentifier, monitorChannel);
        }

        public void UnregisterDataChannel(Guid uniqueIdentifier)
        {
            // Removes by key and ignores ids that are not present.
            TryRemove(uniqueIdentifier, out _);
        }

        public void CloseAllRunningMonitorChannels()
        {
            // Iterates over a snapshot, so entries removed during StopComms do not disturb the
            // loop.
            foreach (var dc in ToArray().Select(d => d.Value))
            {
                dc.StopComms();
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CloseAllRunningMonitorChannels();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
