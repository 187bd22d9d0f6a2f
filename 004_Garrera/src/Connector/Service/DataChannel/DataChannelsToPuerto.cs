/*
 * Tracks every running data channel to puerto instances, keyed by a fresh Guid. StartDataChannel
 * builds a channel through the factory, hands it this object's UnregisterDataChannel as its
 * callback, registers it, and starts its retry loop without awaiting it. Each channel removes
 * itself when its loop ends. CloseAllRunningDataChannels and ForceReconnectAllRunningDataChannels
 * fan out over a snapshot of the current entries.
 */
using System;
using System.Collections.Concurrent;

using System.Linq;

using Garrera.Gateway.CloudContracts.SocketFrames;
using System.Threading;
using Garrera.Proxy.Service.Handlers;
using PuertoInstance = Garrera.Gateway.CloudContracts.SocketFrames.AskForOpenDataChannel.PuertoInstance;

namespace Garrera.Connector.Service.DataChannel
{
    class DataChannelsToPuerto : ConcurrentDictionary<Guid, DataChannelFromConnectorToPuerto>, IDisposable
    {
        private readonly DataChannelFromConnectorToPuerto.Factory _dataChannelFactory;
        private readonly IAdministratieLocks _administratieLocks;

        public DataChannelsToPuerto(IAdministratieLocks administratieLocks, DataChannelFromConnectorToPuerto.Factory dataChannelFactory)
        {
            _administratieLocks = administratieLocks;

            _dataChannelFactory = dataChannelFactory;
        }

        /// <summary>
        /// Must be set before StartDataChannel is called; each new channel receives the value held
        /// at that moment and may cancel it on an unauthorized failure.
        /// </summary>
        public CancellationTokenSource BocasConversationRetryToken { get; set; }

        public void StartDataChannel(PuertoInstance connectionToOpen)
        {
            var uniqueIdentifier = Guid.NewGuid();
            var dataChannelFromConnectorToPuerto = _dataChannelFactory(uniqueIdentifier, connectionToOpen, BocasConversationRetryToken, UnregisterDataChannel);
            // The channel is registered before its loop starts, so its later call to
            // UnregisterDataChannel always finds the entry to remove.
            RegisterDataChannelFromWebSocketConnection(uniqueIdentifier, dataChannelFromConnectorToPuerto);
            // Not awaited: the loop runs in the background, and this method returns once the loop
            // reaches its first await.
            dataChannelFromConnectorToPuerto.ConnectAndStartTalkWithRetryAsync();
        }

        private bool RegisterDataChannelFromWebSocketConnection(Guid uniqueIdentifier, DataChannelFromConnectorToPuerto dataChannel)
        {
            return TryAdd(uniqueIdentifier, dataChannel);
        }

        public void UnregisterDataChannel(Guid uniqueIdentifier)
        {
            // A missing key is ignored, so calling this twice for the same id is harmless.
            TryRemove(uniqueIdentifier, out _);
        }

        public void CloseAllRunningDataChannels()
        {
            // ToArray takes a snapshot, so channels that unregister themselves while being closed
            // do not affect the loop.
            foreach (var dc in ToArray().Select(d => d.Value))
            {
                dc.Close();
            }
        }

        public void ForceReconnectAllRunningDataChannels()
        {
            foreach (var dc in ToArray().Select(d => d.Value))
            {
                dc.ForceReconnect();
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Disposing does not clear the dictionary itself; closed channels remove their own entries
        /// once their retry loops end.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CloseAllRunningDataChannels();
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
