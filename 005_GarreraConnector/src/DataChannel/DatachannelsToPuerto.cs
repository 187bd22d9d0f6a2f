using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Garrera.Connector.DataChannel;

/// <summary>
/// Every datachannel that is initiated from connector to Puerto is captured in the dictionary
/// Use this to pick one new datachannel to Puerto or to stop all datachannels to Puerto
/// </summary>
internal class DataChannelsToPuerto : ConcurrentDictionary<Guid, RetryableDataChannel>, IDisposable
{
	#region Ctor - private members

	private readonly RetryableDataChannel.Factory _dataChannelFactory;
	private readonly Services.IAdministratieLocks _administratieLocks;

	public DataChannelsToPuerto(Services.IAdministratieLocks administratieLocks, RetryableDataChannel.Factory dataChannelFactory)
	{
		_administratieLocks = administratieLocks;
		_dataChannelFactory = dataChannelFactory;
	}

	#endregion

	#region Fixed members
	/// <summary>
	/// Passed to every channel started afterwards. A rejected login cancels it.
	/// </summary>
	public CancellationTokenSource BocasConversationRetryToken { get; set; }

	public void StartDataChannel(Garrera.Gateway.CloudContracts.SocketFrames.AskForOpenDataChannel.PuertoInstance connectionToOpen)
	{
		// The factory receives UnregisterDataChannel as a callback, so the channel removes its own
		// entry.
		var retryableDataChannel = _dataChannelFactory(connectionToOpen, BocasConversationRetryToken, UnregisterDataChannel);
		RegisterDataChannelFromWebSocketConnection(retryableDataChannel.Id, retryableDataChannel);
		// Not awaited. The retry loop runs in the background and this method returns at once.
		retryableDataChannel.StartandRetryDataChannelAsync();
	}

	/// <summary>
	/// forces all the datachannels to reconnect. This is used when the bebo-storage-connection-string is changed.
	/// </summary>
	public void ForceReconnectAllRunningDataChannels()
	{
		// Works on a snapshot, so channels that unregister during the loop don't disturb the
		// enumeration.
		foreach (var retryableDataChannel in ToArray().Select(d => d.Value))
		{
			// Has no effect on a channel that has not yet connected, because its force-reconnect
			// source is still null.
			retryableDataChannel.ForceReconnectOfDataChannel();
		}
	}

	private bool RegisterDataChannelFromWebSocketConnection(Guid uniqueIdentifier, RetryableDataChannel dataChannel)
	{
		return TryAdd(uniqueIdentifier, dataChannel);
	}

	/// <summary>
	/// Method is called for RetryableDataChannel, so beware of circular calls
	/// </summary>
	/// <param name="uniqueIdentifier">The retryableChannel.Id</param>
	public void UnregisterDataChannel(Guid uniqueIdentifier)
	{
		// Removing an id that is already gone does nothing.
		TryRemove(uniqueIdentifier, out RetryableDataChannel _);
	}

	public void CloseAllRunningDataChannels()
	{
		foreach (var retryableDataChannel in ToArray().Select(d => d.Value))
		{
			retryableDataChannel.StopDataChannel();
		}
	}

	#endregion

	#region IDisposable
	private bool disposedValue;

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
	public void Dispose()
	{
		Dispose(true);
	}
	#endregion
}
