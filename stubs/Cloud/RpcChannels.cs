// Stand-in for the Garrera cloud (Bocas, Puerto, inspector): the Puerto data channel and the
// inspector channel. Both are JSON-RPC (StreamJsonRpc, WebSocketMessageHandler, the default
// JsonMessageFormatter) over a WebSocket the Connector opens with a Bearer token (one Bocas sent
// in AskForOpenDataChannel or AskForAgentInspection). Each serves what
// the Connector calls there, pings the Connector, and invokes the Connector's methods from
// standard-input lines "PUERTO|INSPECTOR <method> <json-args-array>".
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace Garrera.Cloud.StandIn;

internal sealed class RpcChannel
{
    public int Number;
    public string Kind;
    public JsonRpc Rpc;
    public DateTime ConnectedUtc;
    public int PingsReceived;
    public DateTime LastPingUtc;
    // What the stand-in notifies as its ping: "pingPong" until the Connector announces its
    // PingMethodToUse in SayHello (unless --pingMethod fixes it).
    public string PingMethod = Program.PingMethod ?? "pingPong";

    public void PingArrived(string method)
    {
        if (Interlocked.Increment(ref PingsReceived) == 1)
            Program.Out($"{Kind} <- {method} (first ping on #{Number}; later ones are counted, see STATUS)");
        LastPingUtc = DateTime.UtcNow;
    }
}

/// <summary>What the Connector calls on Puerto (IPuertoDatachannel) plus the ping methods.</summary>
public sealed class PuertoTarget
{
    internal RpcChannel Channel;

    public void SayHello(JToken agentCapabilities)
    {
        var announced = (string)agentCapabilities?["PingMethodToUse"];
        if (Program.PingMethod == null && !string.IsNullOrEmpty(announced))
            Channel.PingMethod = announced;
        Program.Out($"PUERTO <- SayHello {agentCapabilities?.ToString(Formatting.None)} (pinging with {Channel.PingMethod})");
    }

    public object GetFileContentLimits()
    {
        var limits = new { MaxInlineKb = Program.MaxInlineKb, MaxStreamUploadKb = Program.MaxStreamUploadKb };
        Program.Out($"PUERTO <- GetFileContentLimits -> {JsonConvert.SerializeObject(limits)}");
        return limits;
    }

    public async Task<string> GetFileUploadSasUrl(string licenseNr, string downloadId, string filenameOrExpiresOn)
    {
        var url = await BlobSas.CreateUploadUrlAsync(licenseNr, downloadId);
        Program.Out($"PUERTO <- GetFileUploadSasUrl [{licenseNr}, {downloadId}, {filenameOrExpiresOn}] -> {url}");
        return url;
    }

    // Pings from the Connector: its answer to a Puerto "pingPong" and its own periodic ping. When
    // sent as a request (as the 004 Connector did) the reply is the seconds until its next ping.
    public int pingPong() { Channel.PingArrived("pingPong"); return Program.PingSeconds; }
}

/// <summary>What the Connector calls on the inspector (IAgentLogger) plus the ping method.</summary>
public sealed class InspectorTarget
{
    internal RpcChannel Channel;

    public void Info(JToken inspectorItem) =>
        Program.Out($"INSPECTOR <- Info {inspectorItem?.ToString(Formatting.None)}");

    public void pingPong() => Channel.PingArrived("pingPong");
}

internal static class RpcChannels
{
    private static readonly ConcurrentDictionary<int, RpcChannel> Open = new();
    private static int _next;

    public static async Task Accept(HttpContext ctx, string kind)
    {
        // Only the access tokens Bocas sent in AskForOpenDataChannel or AskForAgentInspection are
        // accepted; any other gets a 401.
        var token = Bocas.BearerToken(ctx);
        if (token == "" || !Bocas.SentChannelToken(token))
        {
            Program.Out($"{kind} refused: {(token == "" ? "no bearer token" : $"token '{token}' was not sent in a frame")} (401)");
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var channel = new RpcChannel { Number = Interlocked.Increment(ref _next), Kind = kind, ConnectedUtc = DateTime.UtcNow };
        var rpc = new JsonRpc(new WebSocketMessageHandler(ws));
        channel.Rpc = rpc;
        rpc.AddLocalRpcTarget(kind == "PUERTO" ? new PuertoTarget { Channel = channel } : new InspectorTarget { Channel = channel });
        rpc.Disconnected += (_, e) => Program.Out($"{kind} #{channel.Number} disconnected: {e.Reason} {e.Description}");
        Open[channel.Number] = channel;
        var channelId = ctx.Request.Headers["K-DATACHANNELID"].ToString();
        var cookies = string.Join("; ", ctx.Request.Cookies.Select(c => $"{c.Key}={c.Value}"));
        Program.Out($"{kind} connected #{channel.Number} {ctx.Request.Path} token={token}" +
                    (channelId != "" ? $" K-DATACHANNELID={channelId}" : "") + (cookies != "" ? $" cookies: {cookies}" : ""));
        rpc.StartListening();
        using var stopping = Program.Stopping.Register(rpc.Dispose);

        // Ping the Connector with a notification every few seconds.
        _ = Task.Run(async () =>
        {
            while (!rpc.Completion.IsCompleted)
            {
                await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(Program.PingSeconds)), rpc.Completion);
                if (rpc.Completion.IsCompleted) break;
                try { await rpc.NotifyAsync(channel.PingMethod); }
                catch (Exception) { break; }
            }
        });

        try
        {
            await rpc.Completion;
        }
        catch (Exception)
        {
            // Already reported by the Disconnected handler.
        }
        finally
        {
            Open.TryRemove(channel.Number, out _);
            rpc.Dispose();
        }
    }

    /// <summary>"&lt;method&gt; &lt;json-args-array&gt;": invokes the method on the newest channel of that kind.</summary>
    public static void InvokeLine(string kind, string rest)
    {
        var channel = Open.Values.Where(c => c.Kind == kind).OrderByDescending(c => c.Number).FirstOrDefault();
        if (channel == null)
        {
            Program.Out($"{kind} !! no Connector is connected on the {kind.ToLowerInvariant()} channel");
            return;
        }
        var parts = rest.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            Program.Out($"{kind} !! usage: {kind} <method> <json-args-array>");
            return;
        }
        var method = parts[0];
        List<object> arguments;
        try
        {
            var json = parts.Length > 1 ? JToken.Parse(parts[1]) : new JArray();
            arguments = json is JArray array ? array.Cast<object>().ToList() : new List<object> { json };
        }
        catch (JsonException ex)
        {
            Program.Out($"{kind} !! arguments are not JSON: {ex.Message}");
            return;
        }

        _ = Task.Run(async () =>
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Program.RpcTimeoutSeconds));
            try
            {
                var reply = await channel.Rpc.InvokeWithCancellationAsync<JToken>(method, arguments, timeout.Token);
                Program.Out($"{kind} <- reply {method} {(reply == null ? "null" : reply.ToString(Formatting.None))}");
            }
            catch (RemoteInvocationException ex)
            {
                var data = ex.ErrorData == null ? "" : " " + JsonConvert.SerializeObject(ex.ErrorData);
                Program.Out($"{kind} <- error {method} {ex.GetType().Name} (code {ex.ErrorCode}): {ex.Message}{data}");
            }
            catch (Exception ex)
            {
                Program.Out($"{kind} <- error {method} {ex.GetType().Name}: {ex.Message}");
            }
        });
    }

    public static void Status()
    {
        if (Open.IsEmpty) Program.Out("STATUS no Puerto or inspector channel is open");
        foreach (var c in Open.Values.OrderBy(c => c.Number))
            Program.Out($"STATUS {c.Kind} #{c.Number} since {c.ConnectedUtc:HH:mm:ss}Z, pings received {c.PingsReceived}" +
                        (c.PingsReceived > 0 ? $", last {c.LastPingUtc:HH:mm:ss}Z" : ""));
    }
}
