using Garrera.Connector.CommandLine.RunCommand;
using Garrera.Connector.Conversation;
using Garrera.Gateway.CloudIntegration.Protocols;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Garrera.Connector.Tests;

/// <summary>
/// Plays Bocas for a test: a WebSocket endpoint on 127.0.0.1 that the Connector's conversation,
/// built by the program's own host, connects to. Frames go both ways through BocasProtocol.
/// </summary>
public sealed class BocasPeer : IAsyncDisposable
{
    private readonly WebApplication _web;
    private readonly TaskCompletionSource<BocasProtocol> _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();

    private BocasPeer(WebApplication web)
    {
        _web = web;
    }

    public string Uri { get; private set; }

    internal IHost ConnectorHost { get; private set; }

    /// <summary>
    /// Starts the peer and a Connector conversation against it; extra settings take the form key=value.
    /// </summary>
    public static async Task<BocasPeer> StartAsync(params string[] settings)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var web = builder.Build();
        var peer = new BocasPeer(web);
        web.UseWebSockets();
        web.Map("/api/gate/get", async (HttpContext context) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            peer._connected.TrySetResult(new BocasProtocol(socket, CancellationToken.None, 30));
            await peer._done.Task;
        });
        await web.StartAsync();
        peer.Uri = web.Urls.First() + "/";

        peer.ConnectorHost = Program.BuildHost(new RunCommandLineOptions { StartupType = "interactive" },
            settings.Append("BocasConversation:Endpoint=" + peer.Uri).ToArray());
        var conversation = peer.ConnectorHost.Services.GetRequiredService<ProxyTalksToBocas.Factory>()(peer.Uri, peer._stop.Token, "token");
        _ = conversation.ListenAsync();
        return peer;
    }

    public Task<BocasProtocol> Bocas => _connected.Task.WaitAsync(TimeSpan.FromSeconds(20));

    /// <summary>
    /// Sends a frame and waits for the reply of the expected type.
    /// </summary>
    public async Task<TReply> AskAsync<TReply>(object frame)
    {
        var bocas = await Bocas;
        await bocas.Send(frame.GetType().Name, frame);
        return await bocas.Receive<TReply>(throwOnError: true).WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _done.TrySetResult();
        ConnectorHost?.Dispose();
        await _web.DisposeAsync();
    }
}
