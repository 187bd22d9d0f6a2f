/*
 * Keeps one logical data channel to a Puerto instance alive by running connect, hello and listen
 * inside a Polly retry-forever policy with capped exponential back-off. Each attempt builds a
 * fresh DataChannelFromConnectorToPuerto under the same channel id and disposes it when the
 * attempt ends. The loop ends on a stop request, on an exception the policy does not handle, or on
 * a listen result that declines a retry. After that the channel removes itself from its owner
 * through the unregister callback.
 */
using static Garrera.Gateway.CloudContracts.SocketFrames.AskForOpenDataChannel;
using Garrera.Gateway.CloudServices.DataChannel;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrera.Connector.DataChannel;

/// <summary>
/// Codewarning: Don't forget to also check RestartDataChannelWhenStuckInSlowdown
///  _dataChannelCancellationToken
///  _forceReconnectCancellationTokenSource
/// 
/// Also take into regard external bocasconversation was cancelled
/// </summary>
internal class RetryableDataChannel
{
	#region Ctor and private members

	private readonly OperationalContext _operationalContext;
	private readonly Services.IAdministratieLocks _administrationLocks;
	private readonly DataChannelFromConnectorToPuerto.Factory _dataChannelFactory;
	private readonly ILogger<RetryableDataChannel> _logger;
	private readonly PuertoInstance _puertoToConnectTo;
	/// <summary>
	/// Supplied by the owner and cancelled here only when the final failure is
	/// DataChannelUnAuthorizedException.
	/// </summary>
	private readonly CancellationTokenSource _bocasConversationRetryTokenSource;
	private readonly Action<Guid> _unRegisterDataChannel;
	private DateTimeOffset _lastRetryTimestamp;
	/// <summary>
	/// Drives the back-off exponent and is also the reconnectCount handed to each new channel
	/// instance.
	/// </summary>
	private int _retryAttempt;
	/// <summary>
	/// Cancelled only by StopDataChannel. It is passed to ExecuteAndCaptureAsync, so it ends the
	/// attempt in progress and also stops further retries.
	/// </summary>
	private CancellationTokenSource _dataChannelCancellationToken;
	private Guid _dataChannelId;
	/// <summary>
	/// Taken from the current attempt's channel once listening has started. It is null before the
	/// first connection, so ForceReconnectOfDataChannel does nothing until then.
	/// </summary>
	private CancellationTokenSource _forceReconnectCancellationTokenSource;

	internal delegate RetryableDataChannel Factory(PuertoInstance puertoToConnectTo, CancellationTokenSource bocasConversationRetryTokenSource, Action<Guid> unRegisterDataChannel);

	public RetryableDataChannel(PuertoInstance puertoToConnectTo, CancellationTokenSource bocasConversationRetryTokenSource, Action<Guid> unRegisterDataChannel,
								OperationalContext operationalContext, Services.IAdministratieLocks administrationLocks,
								DataChannelFromConnectorToPuerto.Factory dataChannelFactory, ILogger<RetryableDataChannel> logger)
	{
		_puertoToConnectTo = puertoToConnectTo;
		_bocasConversationRetryTokenSource = bocasConversationRetryTokenSource;
		_unRegisterDataChannel = unRegisterDataChannel;
		_operationalContext = operationalContext;
		_administrationLocks = administrationLocks;
		_dataChannelFactory = dataChannelFactory;
		_logger = logger;
		_dataChannelCancellationToken = new CancellationTokenSource();
		_dataChannelId = Guid.NewGuid();
	}
	#endregion

	#region Fixed members
	public Guid Id => _dataChannelId; // to use as key in dictionary

	/// <summary>
	/// Connects to Puerto and listens for incoming messages.
	/// If connection fails: wait and retry (max wait 25.6 seconds)
	/// </summary>
	public async Task StartandRetryDataChannelAsync()
	{
		// Starting from 0 with a fresh timestamp means a retry within 30 seconds uses attempt 1,
		// which is a 0.2 second wait.
		_retryAttempt = 0;
		_lastRetryTimestamp = DateTimeOffset.UtcNow;

		var result = await Policy.Handle<DataChannelForceReconnectException>()
			.Or<PuertoUnavailableException>() // Note: Specialized version: for ALL Exceptions put <Exception> in code
			.Or<System.Net.WebSockets.WebSocketException>()					//   WHY: "The underlying connection was closed" = disconnected
			.OrResult<DatachannelRetryDecision>(r => r.ShouldDataChannelBeRetried)			// fires if a retry is requested
			.WaitAndRetryForeverAsync(CalculateWaitTimeBetweenRetries, OnEveryRetry)
			.ExecuteAndCaptureAsync(async dataChannelCancellationToken =>
			{
				try
				{
					using var dataChannel = _dataChannelFactory(_dataChannelId, _puertoToConnectTo, _retryAttempt);
					// The connect can be cancelled by the policy token, by a stop, or by a forced
					// reconnect of this attempt.
					using var innerLinkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
						dataChannelCancellationToken, _dataChannelCancellationToken.Token, dataChannel.ForceReconnectCancellationTokenSource.Token);
					await dataChannel.ConnectAsync(innerLinkedCancellationTokenSource.Token);

					dataChannel.ConfigureWebsocket();
					dataChannel.StartListening();

					_forceReconnectCancellationTokenSource = dataChannel.ForceReconnectCancellationTokenSource;

					await dataChannel.SayHelloToServerAsync();

					await dataChannel.GetFileContentLimitsAsync();

					// Only the policy token is passed here; the channel links its own
					// force-reconnect token inside ConnectorListenAsync.
					return await dataChannel.ConnectorListenAsync(dataChannelCancellationToken);
				}
				catch (Exception e)
				{
					// Every failed attempt is reported to the monitor before the exception is
					// rethrown for the policy to judge.
					_operationalContext.Monitor.Error($"Polly {e.GetType().Name} : {e.Message}");
					throw;
				}
			}, _dataChannelCancellationToken.Token);

		if (result != null)
		{
			// Failure means an exception the policy does not handle, or a cancellation. A decision
			// that declines a retry counts as Successful.
			if (result.Outcome == OutcomeType.Failure)
			{
				var ex = result.FinalException;
				if (ex is DataChannelUnAuthorizedException)
				{
					_operationalContext.Monitor.Error($"{nameof(DataChannelUnAuthorizedException)}");
					_bocasConversationRetryTokenSource.Cancel();
				}
				else if (!(ex is OperationCanceledException))
				{
					_operationalContext.Monitor.ExceptionThrown(result.FinalException, $"Datachannel {_dataChannelId.ToString("D")} failure, reconnects: {_retryAttempt}");
				}
			}

			// Reached whenever the loop ends, whether through a declined retry or through a
			// failure.
			_unRegisterDataChannel(_dataChannelId);
		}
	}

	public void StopDataChannel()
	{
		_logger.LogInformation("Stopping of datachannel is requested");
		_dataChannelCancellationToken.Cancel();
	}

	public void ForceReconnectOfDataChannel()
	{
		_logger.LogInformation("Force reconnect of datachannel");
		_forceReconnectCancellationTokenSource?.Cancel();
	}

	private TimeSpan CalculateWaitTimeBetweenRetries(int notUsedRetryCount)
	{
		// The retry count from Polly is ignored. Example: attempts failing a second apart give
		// attempts 1, 2, 3 and waits of 0.2, 0.4 and 0.8 seconds, while a gap of more than 30
		// seconds resets to attempt 1.
		if (DateTimeOffset.UtcNow - _lastRetryTimestamp > TimeSpan.FromSeconds(30))
		{
			_retryAttempt = 1; // No retry needed for a long time, so this is just another first attempt
		}
		else
		{
			_retryAttempt++; // Previous retry in less than 30 seconds -> recent problems with connecting. Retry again soon
		}

		var exponent = _retryAttempt > 8 ? 8 : _retryAttempt; // 2**4 / 10 == 1.6 seconds, 2**8 / 10 == 25.6 seconds, so max wait = 25.6 seconds
		var timeToWait = TimeSpan.FromSeconds(Math.Pow(2, exponent) / 10);
		_lastRetryTimestamp = DateTimeOffset.UtcNow;

		return timeToWait;
	}

	/// <summary>
	/// Only logs; the policy itself performs the wait. A retry that was requested by a decision,
	/// with no exception, is not logged.
	/// </summary>
	private void OnEveryRetry(DelegateResult<DatachannelRetryDecision> result, TimeSpan waitTime)
	{
		if (result.Exception != null)
		{
			if (result.Exception is PuertoUnavailableException) // Message why reconnect: escpecially important for bebo presence
			{
				_logger.LogError("Puerto was unavailable. Datachannel will be retried in {secondsToWait} seconds", waitTime.TotalSeconds);
				return;
			}
			if (result.Exception is DataChannelUnAuthorizedException) // Message why reconnect: no point trying again, will never work
			{
				_logger.LogError("DataChannelUnAuthorizedException - retried in {secondsToWait} seconds", waitTime.TotalSeconds);
				return;
			}
			_logger.LogError(result.Exception, "Datachannel has failed and will be retried after {secondsToWait} seconds.", waitTime.TotalSeconds);
		}
	}

	#endregion
}
