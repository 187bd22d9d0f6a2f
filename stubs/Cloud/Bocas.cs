// Stand-in for the Garrera cloud (Bocas, Puerto, inspector): the Bocas gateway. It issues tokens on
// login and holds the frame conversation with the Connector on api/gate/get.
//
// Wire format (as 002's BaseProtocol frames it): every frame is two WebSocket text messages, first
// the head {"MessageType":"<short class name>","MessageSize":<UTF-8 byte count of the body>} and
// then the body, the frame object serialised with Newtonsoft.Json. A reply comes back the same
// way, named after the reply class (or AnswerException when the handler threw).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Garrera.Cloud.StandIn;

internal static class Bocas
{
    private static readonly ConcurrentDictionary<string, string> IssuedTokens = new();
    // The AccessTokens of the AskForOpenDataChannel and AskForAgentInspection frames sent: the only
    // bearer tokens Puerto and the inspector accept (RpcChannels.Accept).
    private static readonly ConcurrentDictionary<string, bool> ChannelTokens = new();
    private static readonly SemaphoreSlim SendLock = new(1, 1);
    private static WebSocket _current;
    private static int _connections;

    // Same property names and order as SocketFrames.HeadOfMessage.
    private sealed class HeadOfMessage
    {
        public string MessageType { get; set; }
        public int MessageSize { get; set; }
    }

    public static bool SentChannelToken(string token) => ChannelTokens.ContainsKey(token);

    public static string BearerToken(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
    }

    /// <summary>POST api/gate/login: {"UserName","Password"} -> {"Token"}; 401 if either is empty.</summary>
    public static async Task Login(HttpContext ctx)
    {
        string user = null, password = null;
        try
        {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            var body = JObject.Parse(await reader.ReadToEndAsync());
            user = (string)body.GetValue("UserName", StringComparison.OrdinalIgnoreCase);
            password = (string)body.GetValue("Password", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Program.Out($"BOCAS login: unreadable body ({ex.Message})");
        }
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
        {
            Program.Out("BOCAS login refused (empty user name or password)");
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        IssuedTokens[token] = user;
        Program.Out($"BOCAS login {user} -> token {token}");
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(JsonConvert.SerializeObject(new { Token = token }));
    }

    /// <summary>GET api/gate/get: the WebSocket conversation (Bearer token from the login, else 401).</summary>
    public static async Task Conversation(HttpContext ctx)
    {
        var token = BearerToken(ctx);
        if (!IssuedTokens.TryGetValue(token, out var user))
        {
            Program.Out($"BOCAS conversation refused: {(token == "" ? "no bearer token" : "unknown token")} (401)");
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var number = Interlocked.Increment(ref _connections);
        _current = ws;
        Program.Out($"BOCAS connected #{number} ({user})");
        using var stopping = Program.Stopping.Register(ws.Abort);
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var head = await ReceiveMessage(ws);
                if (head == null) break;
                HeadOfMessage parsed;
                try
                {
                    parsed = JsonConvert.DeserializeObject<HeadOfMessage>(Encoding.UTF8.GetString(head));
                }
                catch (JsonException ex)
                {
                    Program.Out($"BOCAS !! head is not a HeadOfMessage: {Encoding.UTF8.GetString(head)} ({ex.Message})");
                    continue;
                }
                var body = await ReceiveMessage(ws);
                if (body == null) break;
                if (body.Length != parsed.MessageSize)
                    Program.Out($"BOCAS !! {parsed.MessageType}: head says {parsed.MessageSize} bytes, body has {body.Length}");
                Program.Out($"BOCAS <- {parsed.MessageType} {Encoding.UTF8.GetString(body)}");
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
        {
            Program.Out($"BOCAS #{number} aborted: {ex.Message}");
        }
        finally
        {
            Interlocked.CompareExchange(ref _current, null, ws);
            Program.Out($"BOCAS disconnected #{number} (state {ws.State})");
        }
    }

    public static void Status()
    {
        var ws = _current;
        Program.Out(ws == null ? "STATUS BOCAS no Connector is connected" : $"STATUS BOCAS connected, state {ws.State}, {IssuedTokens.Count} token(s) issued");
    }

    /// <summary>Reads one whole WebSocket message; null when the peer closes.</summary>
    private static async Task<byte[]> ReceiveMessage(WebSocket ws)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "ACK close", CancellationToken.None);
                return null;
            }
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return message.ToArray();
    }

    /// <summary>Sends one frame (head + body) to the connected Connector. Line: "&lt;FrameType&gt; &lt;json&gt;".</summary>
    public static async Task SendLine(string frameType, string json)
    {
        var ws = _current;
        if (ws == null || ws.State != WebSocketState.Open)
        {
            Program.Out("BOCAS !! no Connector is connected on api/gate/get");
            return;
        }
        JToken frame;
        try
        {
            frame = string.IsNullOrWhiteSpace(json) ? new JObject() : JToken.Parse(json);
        }
        catch (JsonException ex)
        {
            Program.Out($"BOCAS !! not JSON: {ex.Message}");
            return;
        }
        var body = frame.ToString(Formatting.None);
        var tokenPath = frameType switch
        {
            "AskForOpenDataChannel" => "ConnectionsToOpen[*].AccessToken",
            "AskForAgentInspection" => "AccessToken",
            _ => null,
        };
        if (tokenPath != null)
            foreach (var token in frame.SelectTokens(tokenPath))
                ChannelTokens[token.ToString()] = true;
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        var headBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new HeadOfMessage { MessageType = frameType, MessageSize = bodyBytes.Length }));
        await SendLock.WaitAsync();
        try
        {
            await ws.SendAsync(headBytes, WebSocketMessageType.Text, true, CancellationToken.None);
            await ws.SendAsync(bodyBytes, WebSocketMessageType.Text, true, CancellationToken.None);
            Program.Out($"BOCAS -> {frameType} {body}");
        }
        catch (Exception ex)
        {
            Program.Out($"BOCAS !! send failed: {ex.Message}");
        }
        finally
        {
            SendLock.Release();
        }
    }
}
