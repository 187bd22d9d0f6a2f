/*
 * Opens one websocket data channel from the connector to a Puerto instance and serves it.
 * ConnectWebsocketAsync builds the authenticated handshake and turns upgrade failures into
 * exceptions that the retry policy in RetryableDataChannel either retries or stops on. The
 * register methods then expose the local RPC handlers and attach the remote Puerto proxy, which
 * SayHelloToServerAsync and GetFileContentLimitsAsync use afterwards. ConnectorListenAsync runs
 * the base listen loop and maps its end reason to a retry decision. A force-reconnect token source
 * is shared with RetryableDataChannel so that a forced reconnect can be told apart from a plain
 * stop.
 */
using Garrera.Connector.DataChannel.Handlers;
using Garrera.Connector.Services;
using static Garrera.Gateway.CloudContracts.SocketFrames.AskForOpenDataChannel;
using Garrera.Gateway.CloudIntegration.DataChannel;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Gateway.CloudServices.DataChannel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Garrera.Connector.DataChannel;

internal class DataChannelFromConnectorToPuerto : Datachannel
{
	#region Ctor - private members

	/// <summary>
	/// Sent as the K-DATACHANNELID header; RetryableDataChannel passes the same id to every
	/// instance it builds for one logical channel, so each reconnect presents the same id.
	/// </summary>
	private readonly Guid _dataChannelUid;
	private readonly PuertoInstance _puertoToConnectTo;
	private readonly IAdministratieLocks _administrationLocks;
	private readonly ILogger<DataChannelFromConnectorToPuerto> _logger;
	private readonly OperationalContext _operationalContext;
	/// <summary>
	/// Opened in the constructor so every log line of this instance carries the channel uid and
	/// reconnect count; it is closed in Dispose.
	/// </summary>
	private readonly IDisposable _loggingScope;
	private readonly Garrera.Connector.Context.IContext _context;
	private readonly IOptions<DatachannelOptions> _dataChannelOptions;
	private readonly IOptions<GarreraJobOptions> _garreraJobOptions;
	/// <summary>
	/// Null until GetFileContentLimitsAsync has fetched the limits from Puerto, so
	/// FileContentOptions also returns null before that call.
	/// </summary>
	private IOptions<FileContentOptions> _fileContentOptions;
	/// <summary>
	/// Cancelled by OnRemotePingTooLate or through
	/// RetryableDataChannel.ForceReconnectOfDataChannel; ConnectorListenAsync checks it to turn a
	/// cancelled listen into a reconnect instead of a stop.
	/// </summary>
	private CancellationTokenSource _forceReconnectCancellationTokenSource;

	internal delegate DataChannelFromConnectorToPuerto Factory(Guid dataChannelUid, PuertoInstance puertoToConnectTo, int reconnectCount);

	public DataChannelFromConnectorToPuerto(Guid dataChannelUid, PuertoInstance puertoToConnectTo, int reconnectCount,
											IAdministratieLocks administrationLocks,
											ILogger<DataChannelFromConnectorToPuerto> logger,
											OperationalContext operationalContext, Garrera.Connector.Context.IContext context,
											IOptions<DatachannelOptions> dataChannelOptions,
											IOptions<GarreraJobOptions> garreraJobOptions)
	{
		_dataChannelUid = dataChannelUid;
		_puertoToConnectTo = puertoToConnectTo;
		_administrationLocks = administrationLocks;
		// reconnectCount is used only in this scope; it does not change how the connection is
		// made.
		_loggingScope = logger.BeginScope("Datachannel {datachannelUid} {reconnectCount}", dataChannelUid.ToString("D"), reconnectCount);
		_logger = logger;
		_operationalContext = operationalContext;
		_context = context;
		_dataChannelOptions = dataChannelOptions;
		_garreraJobOptions = garreraJobOptions;
		_forceReconnectCancellationTokenSource = new CancellationTokenSource();
	}

	protected override string RemoteName => "Puerto";

	protected override ILogger Logger => _logger;

	protected override TimeSpan IntervalPingsToRemote => TimeSpan.FromSeconds(10);

	public CancellationTokenSource ForceReconnectCancellationTokenSource => _forceReconnectCancellationTokenSource;
	public IOptions<FileContentOptions> FileContentOptions => _fileContentOptions;

	#endregion

	#region Fixed members

	/// <summary>
	/// Connect to puerto and sets datachannel id
	/// </summary>
	protected override async Task<WebSocket> ConnectWebsocketAsync(CancellationToken cancellationToken)
	{
		// The socket is disposed on every failure path. On success it is returned to the base
		// class.
		var ws = new ClientWebSocket();
		// Capture detailed HTTP handshake info on failures
		ws.Options.CollectHttpResponseDetails = true;
		// Puerto (ASP.NET Core, fails early with 400 if ordered wrong. Etc).
		ws.Options.SetRequestHeader("Authorization", "Bearer " + _puertoToConnectTo.AccessToken);
		ws.Options.SetRequestHeader("K-DATACHANNELID", _dataChannelUid.ToString("D"));

		//  server→client PongFrames and client->server PingFrames to keep the connection alive.
		ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(_dataChannelOptions.Value.KeepAliveInSeconds);
		// Sends the ARR cookie that came with the PuertoInstance, scoped to the connect URI's host
		// and path "/", so the cookie container attaches it to the handshake request.
		ws.Options.Cookies = new CookieContainer();
		ws.Options.Cookies.Add(new Cookie(_puertoToConnectTo.ARRCookie.Name, _puertoToConnectTo.ARRCookie.Value, "/", _puertoToConnectTo.ConnectUri.Host));

		// Combine optional caller token with a short connect timeout
		using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(_dataChannelOptions.Value.ConnectTimeoutInSeconds));
		// Fires when the caller's token is cancelled or when ConnectTimeoutInSeconds (default 30)
		// elapses, whichever comes first.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);

		try
		{
			// Ensure the token cancels the handshake; ClientWebSocket will dispose itself on cancel.
			using var ctReg = linked.Token.Register(() =>
			{
				try
				{
					ws.Abort();
				}
				catch
				{
					Console.WriteLine("+++ ConnectWebsocketAsync ws.Abort");
				}
			});
			await ws.ConnectAsync(_puertoToConnectTo.ConnectUri, linked.Token).ConfigureAwait(false);
			return ws;
		}
		catch (WebSocketException wex)
		{
			// Status code from the HTTP response during upgrade
			var status = ws.HttpStatusCode;
			// Disposed here, as exceptions thrown from this catch skip the catch-all below.
			ws.Dispose();

			// 401 and 403 become DataChannelUnAuthorizedException, which the retry policy does not
			// handle, so the retry loop ends and the outer conversation retry token is cancelled.
			if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
			{
				_logger.LogWarning(wex, "WebSocket auth failed ({Status}) for {Uri}", status, _puertoToConnectTo.ConnectUri);
				throw new DataChannelUnAuthorizedException("Datachannel failed due to incorrect or expired token", wex);
			}

			// Example: a handshake that reports 101 but has a WebSocketError other than
			// NotAWebSocket falls through to the rethrow below, and the policy retries that
			// WebSocketException.
			if (status == HttpStatusCode.SwitchingProtocols ||
				status == HttpStatusCode.OK /* .NET may surface 200 on error paths */||
				status == 0 /* no response was captured*/)
			{
				// With ARR: messages keep coming but the .ctor should land on Kestrel (not "static WebSite").
				if (wex.WebSocketErrorCode == WebSocketError.NotAWebSocket)
				{
					// why: typical error below .NET 3.0, or can be Azure (ARR) when target got a redirect of some sort
					// treat as availability problem
					_logger.LogWarning(wex, "Not a WebSocket failed ({Status}) for {Uri}", status, _puertoToConnectTo.ConnectUri);
					throw new PuertoUnavailableException("Datachannel failed: puerto not available (NotAWebSocket)");
				}
				// If we landed here without explicit WebSocket error we can retry.
				// e.g. maybe ARR timing, or transient errors probably.

			}
			else
			{
				// Any other status, such as 404 or 502, is reported as unavailability, so it is
				// retried with back-off.
				_logger.LogWarning(wex, "Puerto returned HTTP {status} during upgrade", status);
				throw new PuertoUnavailableException($"Puerto returned HTTP {(int)status} {status} during upgrade");
			}

			// Retriable
			throw;
		}
		catch
		{
			// Ensure the socket gets disposed in all cases (incl. cancel)
			ws.Dispose();
			throw;
		}
	}

	/// <summary>
	/// A new set of handlers is built for each connection, because each retry creates a new channel
	/// instance.
	/// </summary>
	protected override void RegisterLocalHandlers()
	{
		Conversation.AddLocalRpcTarget(new CallStoredProcedureHandler(
							_operationalContext.RepositoryFactory,
							_administrationLocks,
							_operationalContext.GarreraUserRights,
							_operationalContext.VrijeRubriekenService,
							_operationalContext.VrijeRubriekenService2,
							_operationalContext.VastegegevensCacheService,
							_operationalContext.Monitor,
							_operationalContext.ImageResizer,
							_context
							, this
							));
		Conversation.AddLocalRpcTarget(new GarreraJobHandler(_operationalContext.TaskBoard, _operationalContext.Monitor, _operationalContext.Config, _context, _garreraJobOptions));
		Conversation.AddLocalRpcTarget(new GarreraTelemetryHandler(_operationalContext.Monitor, _operationalContext.Config, _context));
		Conversation.AddLocalRpcTarget(new PingConnectorHandler(_operationalContext.Monitor, _context));
		Conversation.AddLocalRpcTarget(new PlaceStoredProcedureHandler(_operationalContext.RepositoryFactory, _operationalContext.Monitor));
		Conversation.AddLocalRpcTarget(new FetchParametersFromStoredProcedureHandler(_operationalContext.RepositoryFactory, _operationalContext.Monitor));

		Conversation.AddLocalRpcTarget(new FilesHandler(_operationalContext.TaskBoard, _operationalContext.Monitor));

		Conversation.AddLocalRpcTarget(new DigitaalArchiefHandler(_operationalContext.RepositoryFactory, _administrationLocks, _operationalContext.GarreraUserRights, _operationalContext.Monitor));

		// Answers a pingPong request from Puerto with a pingPong notification.
		Conversation.AddLocalRpcMethod("pingPong", new Action(
		() =>
		{
			Logger.LogTrace("Datachannel ping from remote");
			Conversation.NotifyAsync("pingPong");
		}));
	}
	/// <summary>
	/// Proxy for calls to Puerto. It stays null until RegisterRemoteHandlers runs, so the hello,
	/// file-limit and SAS-URL methods below depend on that step having run first.
	/// </summary>
	IPuertoDatachannel _puertoChannel;
	protected override void RegisterRemoteHandlers()
	{
		_puertoChannel = Conversation.Attach<IPuertoDatachannel>();
	}

	/// <summary>
	/// Reports the time of the last sent or received message to the monitor, formatted as
	/// hours:minutes:seconds, before the base idle handling runs.
	/// </summary>
	protected override void DataChannelOnIdle(object sender, EventArgs e)
	{
		// why: status update
		_operationalContext.Monitor.DataChannelIdle(LastTimeUtcMessageSentOrReceived.ToString("HH:mm:ss"));

		// why: default functionality
		base.DataChannelOnIdle(sender, e);
	}

	public async Task SayHelloToServerAsync()
	{
		_logger.LogInformation("Connector is saying hello");
		await _puertoChannel.SayHello(Capabilities);
	}
	/// <summary>
	/// Fetches the limits at most once per instance, mapping MaxInlineKb to the base64 limit and
	/// MaxStreamUploadKb to the blob-store limit. Because each reconnect builds a new instance, the
	/// limits are fetched again on every connection.
	/// </summary>
	public async Task GetFileContentLimitsAsync()
	{
		if (_fileContentOptions is null)
		{
			var result = await _puertoChannel.GetFileContentLimits();
			_fileContentOptions = Options.Create(new FileContentOptions
			{
				MaxFileSizeBase64InKilobytes = result.MaxInlineKb,
				MaxFileSizeAzureBlobStoreInKilobytes = result.MaxStreamUploadKb
			});
		}
	}
	/// <summary>
	/// Gets the file upload sas URL for the license and downloadId
	/// </summary>
	/// <returns>the Sas Url</returns>
	public async Task<string> GetFileUploadSasUrlAsync(string licenseNr, string downloadId, string filename) => await _puertoChannel.GetFileUploadSasUrl(licenseNr, downloadId, filename);

	/// <summary>
	/// Built anew on each read. It advertises query API level A3, the connector and ERP builds, the
	/// ping method name and file content support.
	/// </summary>
	public Garrera.Gateway.CloudIntegration.DataChannel.AgentCapabilities Capabilities => new Garrera.Gateway.CloudIntegration.DataChannel.AgentCapabilities
	{
		QueryApiLevel = "A3",
		AgentVersion = _context.Connector.AssemblyFileVersion,
		GarreraBuild = _context.GarreraErp.GarreraErpBuild,
		PingMethodToUse = "pingPong2",
		FileContentSupport = Garrera.Gateway.CloudIntegration.DataChannel.AgentCapabilities.FileContentSupportLevel.Supported
	};

	/// <summary>
	/// Cancelling the shared source also cancels the linked token that ConnectorListenAsync hands
	/// to the listen loop. A Cancelled end while this source is cancelled is then treated as a
	/// reconnect.
	/// </summary>
	protected override void OnRemotePingTooLate(TimeSpan gap)
	{
		base.OnRemotePingTooLate(gap);
		_forceReconnectCancellationTokenSource.Cancel();
		_logger.LogWarning("Datachannel is going to reconnect because the pings from Puerto didn't arrive in time");
	}

	/// <summary>
	/// Listen for incoming messages until the remote endpoint goes away
	/// </summary>
	public async Task<DatachannelRetryDecision> ConnectorListenAsync(CancellationToken cancellationToken)
	{
		using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _forceReconnectCancellationTokenSource.Token);
		var datachannelResult = await base.ListenAsync(linkedCancellationTokenSource.Token);

		// Every end reason leads to a retry except a cancellation that did not come from the
		// force-reconnect source. Returning false there ends the retry loop in
		// RetryableDataChannel.
		switch (datachannelResult.EndedReason)
		{
			case DatachannelEndReasons.PingFromPuertoTooLate:
				return new DatachannelRetryDecision(datachannelResult, true);

			case DatachannelEndReasons.Unavailable:
				return new DatachannelRetryDecision(datachannelResult, true);

			case DatachannelEndReasons.Cancelled:
				if (_forceReconnectCancellationTokenSource.IsCancellationRequested)
				{
					Logger.LogTrace("Datachannel is reconnecting due to receiving Puerto pings too late");
					return new DatachannelRetryDecision(datachannelResult, true);
				}
				else
				{
					return new DatachannelRetryDecision(datachannelResult, false);
				}

			default:
				return new DatachannelRetryDecision(datachannelResult, true);
		}
	}

	#region IDisposable
	private bool _disposedValue;

	/// <summary>
	/// Closes the logging scope only once, but always passes the call on to the base class.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (!_disposedValue)
		{
			if (disposing)
			{
				_loggingScope?.Dispose();
			}

			_disposedValue = true;
		}

		base.Dispose(disposing);
	}
	#endregion

	#endregion
}
