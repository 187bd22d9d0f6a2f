using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using System.Diagnostics;
using System.Net.WebSockets;

namespace Garrera.Gateway.CloudServices.DataChannel;

/// <summary>
/// Why a data channel stopped listening.
/// </summary>
public enum DatachannelEndReasons
{
	/// <summary>The remote's pings stopped for longer than the allowed gap; the channel closed itself.</summary>
	PingFromPuertoTooLate,
	/// <summary>The connection broke without a close handshake (socket error, reset, abort).</summary>
	Unavailable,
	/// <summary>The listen token was cancelled (or the channel was disposed); the channel closed itself.</summary>
	Cancelled,
	/// <summary>The remote closed the WebSocket.</summary>
	ClosedByRemote,
	/// <summary>JSON-RPC ended on a protocol, parse or other fatal error.</summary>
	Error,
}

/// <summary>
/// The outcome of <see cref="Datachannel.ListenAsync"/>.
/// </summary>
public class DatachannelResult
{
	public DatachannelResult(DatachannelEndReasons endedReason)
	{
		EndedReason = endedReason;
	}

	public DatachannelEndReasons EndedReason { get; }
}

/// <summary>
/// One JSON-RPC conversation over a WebSocket. Order of use: <see cref="ConnectAsync"/>,
/// <see cref="ConfigureWebsocket"/>, <see cref="StartListening"/>, then <see cref="ListenAsync"/>
/// until the channel ends. While listening it pings the remote every <see cref="IntervalPingsToRemote"/>,
/// watches the remote's pings and raises <see cref="DataChannelOnIdle"/> on the same beat.
/// An instance serves one connection; build a new one to reconnect.
/// </summary>
public abstract class Datachannel : IDisposable
{
	/// <summary>The ping notified on the remote; the remote's own pings under this name are recorded too (the subclass may answer them).</summary>
	private const string PingMethodOnRemote = "pingPong";

	/// <summary>The local method the remote pings with (the agent announces it as PingMethodToUse).</summary>
	private const string PingMethodFromRemote = "pingPong2";

	/// <summary>How long a close of our own waits for the remote's close frame.</summary>
	private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

	private readonly TaskCompletionSource<DatachannelResult> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly CancellationTokenSource _pingerCancellation = new();
	private WebSocket _webSocket;
	private System.Timers.Timer _watchdog;
	private long _lastMessageTicks = DateTime.UtcNow.Ticks;
	private long _lastPingFromRemoteTicks = DateTime.MinValue.Ticks;
	private bool _disposed;

	protected abstract string RemoteName { get; }

	protected abstract ILogger Logger { get; }

	/// <summary>How often the remote is pinged, the late-ping check runs and the idle event is raised.</summary>
	protected virtual TimeSpan IntervalPingsToRemote => TimeSpan.FromSeconds(30);

	/// <summary>Longest allowed silence between two pings of the remote, once its first ping has arrived: three minutes.</summary>
	private static readonly TimeSpan MaximumGapPingsFromRemote = TimeSpan.FromMinutes(3);

	/// <summary>The JSON-RPC conversation; set by <see cref="ConfigureWebsocket"/>.</summary>
	protected JsonRpc Conversation { get; private set; }

	/// <summary>UTC time of the last JSON-RPC message sent or received (the connect time before any).</summary>
	protected DateTime LastTimeUtcMessageSentOrReceived => new(Interlocked.Read(ref _lastMessageTicks), DateTimeKind.Utc);

	/// <summary>UTC time of the last ping from the remote (either ping method); MinValue until the first.</summary>
	private DateTime LastTimeUtcPingFromRemote => new(Interlocked.Read(ref _lastPingFromRemoteTicks), DateTimeKind.Utc);

	/// <summary>Opens the socket; exceptions of <see cref="ConnectWebsocketAsync"/> pass through.</summary>
	public async Task ConnectAsync(CancellationToken cancellationToken)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		_webSocket = await ConnectWebsocketAsync(cancellationToken).ConfigureAwait(false);
		Touch();
		Logger.LogInformation("Datachannel to {remoteName} connected", RemoteName);
	}

	/// <summary>Builds the JSON-RPC conversation on the socket and registers the handlers of both sides.</summary>
	public void ConfigureWebsocket()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_webSocket is null)
			throw new InvalidOperationException("ConnectAsync must complete before ConfigureWebsocket");

		var traceSource = new TraceSource("Datachannel." + RemoteName, SourceLevels.Warning);
		traceSource.Listeners.Clear();
		traceSource.Listeners.Add(new LoggerTraceListener(this));
		Conversation = new JsonRpc(new TrackingWebSocketMessageHandler(_webSocket, this))
		{
			TraceSource = traceSource,
			// Running requests finish their work when the socket goes away instead of being cancelled.
			CancelLocallyInvokedMethodsWhenConnectionIsClosed = false,
		};
		Conversation.Disconnected += Conversation_Disconnected;
		Conversation.AddLocalRpcMethod(PingMethodFromRemote, new Action(() => Logger.LogTrace("Datachannel ping from {remoteName}", RemoteName)));
		RegisterLocalHandlers();
		RegisterRemoteHandlers();
	}

	/// <summary>Starts reading messages, the pinger and the watchdog (late pings and idle).</summary>
	public void StartListening()
	{
		if (Conversation is null)
			throw new InvalidOperationException("ConfigureWebsocket must run before StartListening");

		Conversation.StartListening();
		// Fallback for an end that raised no Disconnected event; the first recorded reason wins.
		_ = Conversation.Completion.ContinueWith(t => End(t.IsFaulted ? DatachannelEndReasons.Error : DatachannelEndReasons.ClosedByRemote,
			t.Exception?.GetBaseException().Message), TaskScheduler.Default);
		_ = PingRemoteAsync(_pingerCancellation.Token);
		_watchdog = new System.Timers.Timer(IntervalPingsToRemote.TotalMilliseconds) { AutoReset = true };
		_watchdog.Elapsed += Watchdog_Elapsed;
		_watchdog.Start();
		Logger.LogInformation("Datachannel to {remoteName} started listening", RemoteName);
	}

	/// <summary>
	/// Waits until the channel ends: the remote closes or the connection breaks, the remote's pings
	/// come too late, or <paramref name="cancellationToken"/> is cancelled (the socket is then closed
	/// gracefully). An end that happened before this call is returned at once. The conversation is
	/// closed when this returns.
	/// </summary>
	protected async Task<DatachannelResult> ListenAsync(CancellationToken cancellationToken)
	{
		if (Conversation is null)
			throw new InvalidOperationException("StartListening must run before ListenAsync");

		DatachannelResult result;
		using (cancellationToken.Register(() => End(DatachannelEndReasons.Cancelled, "listening was cancelled")))
		{
			result = await _ended.Task.ConfigureAwait(false);
		}
		await _closed.Task.ConfigureAwait(false);
		return result;
	}

	protected abstract Task<WebSocket> ConnectWebsocketAsync(CancellationToken cancellationToken);

	/// <summary>Adds the local RPC targets and methods; runs before listening starts.</summary>
	protected abstract void RegisterLocalHandlers();

	/// <summary>Attaches the proxies of the remote; runs before listening starts.</summary>
	protected abstract void RegisterRemoteHandlers();

	/// <summary>Raised every <see cref="IntervalPingsToRemote"/> while listening.</summary>
	protected virtual void DataChannelOnIdle(object sender, EventArgs e)
	{
		Logger.LogDebug("Datachannel to {remoteName} idle, last message {lastMessage:HH:mm:ss} UTC", RemoteName, LastTimeUtcMessageSentOrReceived);
	}

	/// <summary>Called once when the remote's pings stopped for longer than <see cref="MaximumGapPingsFromRemote"/>.
	/// The channel then ends with <see cref="DatachannelEndReasons.PingFromPuertoTooLate"/>.</summary>
	protected virtual void OnRemotePingTooLate(TimeSpan gap)
	{
		Logger.LogWarning("Datachannel to {remoteName}: no ping for {seconds:F0} s, closing", RemoteName, gap.TotalSeconds);
	}

	private void Touch() => Interlocked.Exchange(ref _lastMessageTicks, DateTime.UtcNow.Ticks);

	private void OnMessageReceived(JsonRpcMessage message)
	{
		Touch();
		if (message is JsonRpcRequest request && (request.Method == PingMethodFromRemote || request.Method == PingMethodOnRemote))
			Interlocked.Exchange(ref _lastPingFromRemoteTicks, DateTime.UtcNow.Ticks);
	}

	private void Conversation_Disconnected(object sender, JsonRpcDisconnectedEventArgs e)
	{
		var reason = e.Reason switch
		{
			DisconnectedReason.RemotePartyTerminated => DatachannelEndReasons.ClosedByRemote,
			DisconnectedReason.StreamError => DatachannelEndReasons.Unavailable,
			DisconnectedReason.LocallyDisposed => DatachannelEndReasons.Cancelled,
			_ => DatachannelEndReasons.Error,
		};
		Logger.LogInformation("Datachannel to {remoteName} disconnected: {reason} {description}", RemoteName, e.Reason, e.Description);
		End(reason, $"{e.Reason}: {e.Description}");
	}

	private void Watchdog_Elapsed(object sender, EventArgs e)
	{
		try
		{
			var lastPing = LastTimeUtcPingFromRemote;
			var gap = DateTime.UtcNow - lastPing;
			if (lastPing != DateTime.MinValue && gap > MaximumGapPingsFromRemote
				&& End(DatachannelEndReasons.PingFromPuertoTooLate, $"no ping from {RemoteName} for {gap.TotalSeconds:F0} s"))
			{
				OnRemotePingTooLate(gap);
				return;
			}
			if (!_ended.Task.IsCompleted)
				DataChannelOnIdle(sender, e);
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Datachannel to {remoteName} watchdog failed", RemoteName);
		}
	}

	private async Task PingRemoteAsync(CancellationToken cancellationToken)
	{
		try
		{
			using var timer = new PeriodicTimer(IntervalPingsToRemote);
			while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
			{
				await Conversation.NotifyAsync(PingMethodOnRemote).ConfigureAwait(false);
				Logger.LogTrace("Datachannel ping to {remoteName}", RemoteName);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex) when (ex is ConnectionLostException or ObjectDisposedException or WebSocketException)
		{
			// The Disconnected event ends the channel.
			Logger.LogDebug("Datachannel pinger to {remoteName} stopped: {message}", RemoteName, ex.Message);
		}
		catch (Exception ex)
		{
			Logger.LogWarning(ex, "Datachannel pinger to {remoteName} failed", RemoteName);
		}
	}

	/// <summary>Records the first end reason and closes the channel in the background. False if it had already ended.</summary>
	private bool End(DatachannelEndReasons reason, string description)
	{
		if (!_ended.TrySetResult(new DatachannelResult(reason)))
			return false;
		Logger.LogInformation("Datachannel to {remoteName} ended: {reason} {description}", RemoteName, reason, description);
		_ = Task.Run(CloseAsync);
		return true;
	}

	private async Task CloseAsync()
	{
		try
		{
			_pingerCancellation.Cancel();
			_watchdog?.Stop();
			var ws = _webSocket;
			if (ws is { State: WebSocketState.Open or WebSocketState.CloseReceived } && Conversation is not null)
			{
				// The conversation keeps reading: the remote's close frame completes it.
				using var timeout = new CancellationTokenSource(CloseTimeout);
				await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, _ended.Task.Result.EndedReason.ToString(), timeout.Token).ConfigureAwait(false);
				await Task.WhenAny(Conversation.Completion, Task.Delay(Timeout.Infinite, timeout.Token)).ConfigureAwait(false);
			}
		}
		catch (Exception ex)
		{
			Logger.LogDebug("Datachannel to {remoteName} did not close gracefully: {message}", RemoteName, ex.Message);
		}
		finally
		{
			try
			{
				Conversation?.Dispose();
				_webSocket?.Abort();
			}
			catch (Exception ex)
			{
				Logger.LogDebug("Datachannel to {remoteName} close: {message}", RemoteName, ex.Message);
			}
			_closed.TrySetResult();
		}
	}

	protected virtual void Dispose(bool disposing)
	{
		if (_disposed)
			return;
		_disposed = true;
		if (disposing)
		{
			_ended.TrySetResult(new DatachannelResult(DatachannelEndReasons.Cancelled));
			_pingerCancellation.Cancel();
			_watchdog?.Dispose();
			Conversation?.Dispose();
			_webSocket?.Dispose();
			_pingerCancellation.Dispose();
			_closed.TrySetResult();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>Notes every message that passes, for <see cref="LastTimeUtcMessageSentOrReceived"/> and the remote's pings.</summary>
	private sealed class TrackingWebSocketMessageHandler : WebSocketMessageHandler
	{
		private readonly Datachannel _owner;

		public TrackingWebSocketMessageHandler(WebSocket webSocket, Datachannel owner) : base(webSocket) => _owner = owner;

		protected override async ValueTask<JsonRpcMessage> ReadCoreAsync(CancellationToken cancellationToken)
		{
			var message = await base.ReadCoreAsync(cancellationToken).ConfigureAwait(false);
			if (message is not null)
				_owner.OnMessageReceived(message);
			return message;
		}

		protected override async ValueTask WriteCoreAsync(JsonRpcMessage content, CancellationToken cancellationToken)
		{
			await base.WriteCoreAsync(content, cancellationToken).ConfigureAwait(false);
			_owner.Touch();
		}
	}

	/// <summary>Hands the warnings and errors of StreamJsonRpc to <see cref="Logger"/>.</summary>
	private sealed class LoggerTraceListener : TraceListener
	{
		private readonly Datachannel _owner;

		public LoggerTraceListener(Datachannel owner) => _owner = owner;

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
		{
			var level = eventType switch
			{
				TraceEventType.Critical => LogLevel.Critical,
				TraceEventType.Error => LogLevel.Error,
				TraceEventType.Warning => LogLevel.Warning,
				TraceEventType.Information => LogLevel.Information,
				_ => LogLevel.Debug,
			};
			// A send or read that fails while the socket is closing is no fault of the channel.
			if (level >= LogLevel.Warning && _owner._webSocket?.State != WebSocketState.Open)
				level = LogLevel.Debug;
			_owner.Logger.Log(level, "Datachannel to {remoteName} {traceEvent}: {message}", _owner.RemoteName, (JsonRpc.TraceEvents)id, message);
		}

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
			=> TraceEvent(eventCache, source, eventType, id, args is { Length: > 0 } ? string.Format(format, args) : format);

		public override void Write(string message)
		{
		}

		public override void WriteLine(string message)
		{
		}
	}
}
