using System.Collections.Concurrent;
using System.Reflection;
using Garrera.Connector.CommandLine.RunCommand;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Protocols;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Garrera.Connector.Tests;

/// <summary>
/// Plays Bocas for a test: a login and a WebSocket endpoint on 127.0.0.1 that the Connector, run
/// as Main runs it, logs in to and converses with. Frames go both ways through BocasProtocol.
/// </summary>
public sealed class BocasPeer : IAsyncDisposable
{
    private readonly WebApplication _web;
    private readonly TaskCompletionSource<BocasProtocol> _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string _token = Guid.NewGuid().ToString("N");
    private Task<int> _run;

    /// <summary>
    /// %LOCALAPPDATA% (XDG_DATA_HOME on Linux), where the identification file lives, points at a scratch folder while tests run.
    /// </summary>
    internal static readonly string LocalAppData = Path.Combine(Path.GetTempPath(), "garrera-tests-" + Environment.ProcessId);

    static BocasPeer()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (Directory.Exists(LocalAppData)) Directory.Delete(LocalAppData, true); };
    }

    private BocasPeer(WebApplication web)
    {
        _web = web;
    }

    public string Uri { get; private set; }

    /// <summary>The paths the Connector fetched over HTTP; GET /files/{name} answers "content of {name}", others 404.</summary>
    public ConcurrentQueue<string> Fetched { get; } = new();

    /// <summary>What GET /update/{name} answers; other names 404.</summary>
    public ConcurrentDictionary<string, byte[]> Packages { get; } = new();

    /// <summary>Every call the conversation made on the monitor, as "Method arguments".</summary>
    public ConcurrentQueue<string> Monitored => ((Recorder)(object)_monitor).Calls;

    private readonly ISpecificProxyMonitor _monitor = DispatchProxy.Create<ISpecificProxyMonitor, Recorder>();

    public record Login(string UserName, string Password);

    public class Recorder : DispatchProxy
    {
        public ConcurrentQueue<string> Calls { get; } = new();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            Calls.Enqueue(method.Name + " " + string.Join(" ", args));
            return method.ReturnType == typeof(bool) ? true : null;
        }
    }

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
        web.Use(async (context, next) => { peer.Fetched.Enqueue(context.Request.Path); await next(); });
        web.MapGet("/files/{name}", (string name) => "content of " + name);
        web.MapGet("/update/{name}", (string name) => peer.Packages.TryGetValue(name, out var package) ? Results.Bytes(package) : Results.NotFound());
        web.MapPost("/api/gate/login", (Login login) => string.IsNullOrEmpty(login.UserName) || string.IsNullOrEmpty(login.Password)
            ? Results.Unauthorized() : Results.Ok(new { Token = peer._token }));
        web.UseWebSockets();
        web.Map("/api/gate/get", async (HttpContext context) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + peer._token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            peer._connected.TrySetResult(new BocasProtocol(socket, CancellationToken.None, 30));
            await peer._done.Task;
        });
        await web.StartAsync();
        peer.Uri = web.Urls.First() + "/";

        peer.ConnectorHost = Program.BuildHost(new RunCommandLineOptions { StartupType = "interactive" },
            settings.Append("BocasConversation:Endpoint=" + peer.Uri).ToArray());
        peer.ConnectorHost.Services.GetRequiredService<IMonitorManager>().RegisterMonitor(peer._monitor);
        peer._run = new RunHandler().RunAsync(peer.ConnectorHost);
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

    /// <summary>Ends the conversation's socket without a close handshake, as a dropped connection does.</summary>
    public void DropConversation() => _done.TrySetResult();

    public async ValueTask DisposeAsync()
    {
        _done.TrySetResult();
        ConnectorHost.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        await _run;
        ConnectorHost.Dispose();
        await _web.DisposeAsync();
    }
}
