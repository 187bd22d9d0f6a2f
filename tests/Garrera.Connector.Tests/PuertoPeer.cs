/*
 * Hosts a slim ASP.NET Core app on a free local port with two WebSocket endpoints that the
 * Connector dials: /puerto for data channels and /inspector for inspection, plus a plain HTTP
 * /files route. Accept checks the bearer token, wraps the socket in a JsonRpc whose local target
 * is a PuertoTarget or an InspectorTarget, and queues the resulting Connection on a channel for
 * NextDataChannel or NextInspector to hand to the test. The targets record what the Connector
 * calls in queues shared with the peer. Accept then keeps pinging until the RPC completes, pinging
 * is stopped or PingSeconds is 0.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using static Garrera.Gateway.CloudContracts.SocketFrames;

namespace Garrera.Connector.Tests;

/// <summary>
/// Plays Puerto and the inspector for a test: WebSockets on 127.0.0.1 carrying StreamJsonRpc, answering what
/// the Connector calls there and letting the test invoke the Connector's RPC methods.
/// </summary>
public sealed class PuertoPeer : IAsyncDisposable
{
    public const string Token = "puerto-token";
    public const string AzuriteBlobs = "http://127.0.0.1:10000/devstoreaccount1";
    // Azurite's published development key (the same in every Azurite).
    public const string AzuriteKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    private readonly WebApplication _web;
    /// <summary>
    /// Unbounded, so Accept never waits for a test to take a connection.
    /// </summary>
    private readonly Channel<Connection> _dataChannels = Channel.CreateUnbounded<Connection>();
    private readonly Channel<Connection> _inspectors = Channel.CreateUnbounded<Connection>();

    private PuertoPeer(WebApplication web) => _web = web;

    public string BaseUri { get; private set; }
    public string FilesUri => BaseUri.Replace("ws://", "http://") + "/files/";
    public int MaxInlineKb { get; set; } = 512;
    public int MaxStreamUploadKb { get; set; } = 10240;
    /// <summary>Seconds between Puerto's pings; 0 sends none.</summary>
    public int PingSeconds { get; set; } = 2;
    /// <summary>
    /// Records each call the Connector makes on Puerto as text, such as "SayHello " followed by the
    /// capabilities JSON.
    /// </summary>
    public ConcurrentQueue<string> Calls { get; } = new();
    public ConcurrentQueue<string> DataChannelIds { get; } = new();
    /// <summary>The path of every connection attempt, refused ones too.</summary>
    public ConcurrentQueue<string> Attempts { get; } = new();
    public Channel<InspectorItem> InspectorItems { get; } = Channel.CreateUnbounded<InspectorItem>();

    public static async Task<PuertoPeer> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port; the actual address is read back from web.Urls
        // after the app starts.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var web = builder.Build();
        var peer = new PuertoPeer(web);
        web.UseWebSockets();
        // Both endpoints share Accept. They differ in the target, the queue and the name of the
        // ping notification sent to the Connector.
        web.Map("/puerto", context => peer.Accept(context, new PuertoTarget(peer), peer._dataChannels, "pingPong2"));
        // Answers GET /files/x with "inhoud van x", so a test can check the downloaded content.
        web.MapGet("/files/{name}", (string name) => Results.Text("inhoud van " + name));
        web.Map("/inspector", context => peer.Accept(context, new InspectorTarget(peer), peer._inspectors, "pingPong"));
        await web.StartAsync();
        peer.BaseUri = web.Urls.First().Replace("http://", "ws://");
        return peer;
    }

    public AskForOpenDataChannel OpenFrame(string token = Token) => new()
    {
        ConnectionsToOpen = new[]
        {
            new AskForOpenDataChannel.PuertoInstance
            {
                // Points back at this peer's /puerto endpoint. The token travels in the frame, so
                // a test can pass a wrong one and get the 401.
                ConnectUri = new Uri(BaseUri + "/puerto"),
                AccessToken = token,
                ARRCookie = new System.Net.Cookie("ARRAffinity", "test"),
            },
        },
    };

    public AskForAgentInspection InspectFrame(string token = Token) => new() { ConnectUri = new Uri(BaseUri + "/inspector"), AccessToken = token };

    /// <summary>The next data channel the Connector opens, once it has said hello and fetched the limits.</summary>
    public async Task<Connection> NextDataChannel(int seconds = 20)
    {
        // First waits for the channel to be accepted, then for Ready, which PuertoTarget sets when
        // the Connector asks for the file limits. Each wait has its own timeout.
        var connection = await _dataChannels.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(seconds));
        await connection.Ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
        return connection;
    }

    public Task<Connection> NextInspector() => _inspectors.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20));

    private async Task Accept(HttpContext context, Target target, Channel<Connection> connections, string pingMethod)
    {
        Attempts.Enqueue(context.Request.Path);
        // A refused attempt is still recorded in Attempts, but it gets a 401 and never reaches a
        // channel.
        if (context.Request.Headers.Authorization.ToString() != "Bearer " + Token)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        // Records the K-DATACHANNELID header, which is an empty string when the header is absent.
        DataChannelIds.Enqueue(context.Request.Headers["K-DATACHANNELID"].ToString());
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        using var rpc = new JsonRpc(new WebSocketMessageHandler(socket));
        var connection = new Connection(rpc);
        // The target gets its Connection before it starts listening, so a ping that arrives at
        // once already finds the counter.
        target.Connection = connection;
        rpc.AddLocalRpcTarget(target);
        rpc.StartListening();
        connections.Writer.TryWrite(connection);
        // Inspectors are ready as soon as they connect; data channels wait until the Connector
        // calls GetFileContentLimits.
        if (target is InspectorTarget)
            connection.Ready.TrySetResult();
        // Pings every PingSeconds and wakes early when the RPC completes. PingSeconds and
        // StopPinging are checked again each round, so a test can change them mid-connection.
        while (PingSeconds > 0 && !rpc.Completion.IsCompleted && !connection.StopPinging)
        {
            await Task.WhenAny(rpc.Completion, Task.Delay(TimeSpan.FromSeconds(PingSeconds)));
            // A failed notify is swallowed, since the socket may already be closing.
            try { await rpc.NotifyAsync(pingMethod); } catch (Exception) { }
        }
        // Keeps the request open until the RPC ends; returning earlier would dispose the socket
        // and the JsonRpc through the using declarations.
        try { await rpc.Completion; } catch (Exception) { }
    }

    public async ValueTask DisposeAsync() => await _web.DisposeAsync();

    public sealed class Connection
    {
        public Connection(JsonRpc rpc) => Rpc = rpc;
        public JsonRpc Rpc { get; }
        /// <summary>
        /// RunContinuationsAsynchronously stops test code awaiting Ready from running inline on the
        /// RPC thread that completes it.
        /// </summary>
        public TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool StopPinging { get; set; }
        /// <summary>
        /// A field rather than a property, so pingPong can increment it through Interlocked.
        /// </summary>
        public int PingsFromConnector;

        public Task<T> Invoke<T>(string method, params object[] arguments) =>
            Rpc.InvokeWithCancellationAsync<T>(method, arguments, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
    }

    /// <summary>What the Connector calls on Puerto (IPuertoDatachannel) and its ping.</summary>
    public abstract class Target
    {
        internal Connection Connection { get; set; }

        /// <summary>
        /// StreamJsonRpc binds this by its method name to the Connector's ping, and each ping
        /// increments the counter atomically.
        /// </summary>
        public void pingPong() => Interlocked.Increment(ref Connection.PingsFromConnector);
    }

    public sealed class PuertoTarget : Target
    {
        private readonly PuertoPeer _peer;
        public PuertoTarget(PuertoPeer peer) => _peer = peer;
        public void SayHello(JToken capabilities) => _peer.Calls.Enqueue("SayHello " + capabilities);

        public object GetFileContentLimits()
        {
            Connection.Ready.TrySetResult();
            // Sent as an object with MaxInlineKb and MaxStreamUploadKb, taken from the peer's
            // current settings, which a test may change beforehand.
            return new { _peer.MaxInlineKb, _peer.MaxStreamUploadKb };
        }

        public async Task<string> GetFileUploadSasUrl(string licenseNr, string downloadId, string filenameOrExpiresOn)
        {
            _peer.Calls.Enqueue($"GetFileUploadSasUrl {licenseNr} {downloadId}");
            // Connects to Azurite's blob endpoint with its shared development key and creates the
            // filecontent container if needed.
            var container = new BlobContainerClient(new Uri(AzuriteBlobs + "/filecontent"), new StorageSharedKeyCredential("devstoreaccount1", AzuriteKey));
            await container.CreateIfNotExistsAsync();
            var blob = container.GetBlobClient($"{licenseNr}/{downloadId}");
            // Returns a one-hour SAS URI for blob licenseNr/downloadId that allows read, create
            // and write.
            return blob.GenerateSasUri(BlobSasPermissions.Read | BlobSasPermissions.Create | BlobSasPermissions.Write, DateTimeOffset.UtcNow.AddHours(1)).ToString();
        }
    }

    /// <summary>What the Connector calls on the inspector (IAgentLogger) and its ping.</summary>
    public sealed class InspectorTarget : Target
    {
        private readonly PuertoPeer _peer;
        public InspectorTarget(PuertoPeer peer) => _peer = peer;
        /// <summary>
        /// Each inspector item goes to InspectorItems, where the test reads the items in arrival
        /// order.
        /// </summary>
        public void Info(InspectorItem item) => _peer.InspectorItems.Writer.TryWrite(item);
    }
}
