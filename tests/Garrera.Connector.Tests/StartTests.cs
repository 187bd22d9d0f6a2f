/*
 * Tests of how the Connector starts and talks: the exit code for an unknown startup type, a full
 * login and Ping round trip through BocasPeer, the order in which configuration sources override
 * each other, and the head-then-body shape of a frame on the WebSocket.
 */
using System.Net.WebSockets;
using System.Text;
using Garrera.Connector.CommandLine.RunCommand;
using Garrera.Gateway.CloudIntegration.Protocols;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nerdbank.Streams;
using Newtonsoft.Json.Linq;
using Xunit;
using static Garrera.Gateway.CloudContracts.SocketFrames;

// The tests share one database, the process-wide connection pools and environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garrera.Connector.Tests;

public class StartTests
{
    [Fact]
    public async Task A_startup_type_that_does_not_exist_ends_with_exit_code_4()
    {
        // "Toaster" is not a known startup type, so Main returns CommandLineArgumentsWereInvalid
        // instead of running.
        Assert.Equal((int)RunCommandExitCodes.CommandLineArgumentsWereInvalid, await Program.Main(new[] { "run", "-s", "Toaster" }));
    }

    [Fact]
    public async Task Run_logs_in_to_Bocas_and_answers_its_frames_over_the_conversation_the_token_opens()
    {
        await using var peer = await BocasPeer.StartAsync();

        var answer = await peer.AskAsync<Pong>(new Ping { Info = "hallo" });

        // The Ping's Info comes back with "!" appended, and the monitor log shows the Connector
        // connected to this peer's Uri.
        Assert.Equal("hallo!", answer.Info);
        Assert.Contains("Info Connect to: " + peer.Uri, peer.Monitored);
    }

    [Fact]
    public void Configuration_takes_the_file_then_the_environment_then_the_command_line()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // Every key starts in the file. B and C are overridden by the environment, and C again by
        // the command line, so each key shows which source won.
        File.WriteAllText(file, """{ "OrderTestA": "file", "OrderTestB": "file", "OrderTestC": "file" }""");
        // Keeps the previous config path so the finally block can restore it.
        var previous = Environment.GetEnvironmentVariable("GarreraGatewayConfig");
        try
        {
            // Points GarreraGatewayConfig at the temporary file before
            // AddGatewayDefaultConfiguration builds the sources.
            Environment.SetEnvironmentVariable("GarreraGatewayConfig", file);
            Environment.SetEnvironmentVariable("OrderTestB", "environment");
            Environment.SetEnvironmentVariable("OrderTestC", "environment");

            var configuration = new ConfigurationBuilder().AddGatewayDefaultConfiguration(new[] { "OrderTestC=commandline" }).Build();

            Assert.Equal("file", configuration["OrderTestA"]);
            Assert.Equal("environment", configuration["OrderTestB"]);
            Assert.Equal("commandline", configuration["OrderTestC"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GarreraGatewayConfig", previous);
            Environment.SetEnvironmentVariable("OrderTestB", null);
            Environment.SetEnvironmentVariable("OrderTestC", null);
            File.Delete(file);
        }
    }
}

public class ProtocolTests
{
    internal static (WebSocket client, WebSocket server) SocketPair()
    {
        // Two connected in-memory streams; each end becomes a WebSocket, one client and one
        // server, with keep-alive off through TimeSpan.Zero.
        var (a, b) = FullDuplexStream.CreatePair();
        return (WebSocket.CreateFromStream(a, isServer: false, null, TimeSpan.Zero),
                WebSocket.CreateFromStream(b, isServer: true, null, TimeSpan.Zero));
    }

    private static async Task<string> ReceiveText(WebSocket socket)
    {
        var buffer = new byte[4096];
        // One receive into a 4 KB buffer is enough for the short messages this test sends.
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    [Fact]
    public async Task A_frame_travels_as_a_head_naming_its_type_and_size_then_its_body()
    {
        var (client, server) = SocketPair();
        var protocol = new BaseProtocol(client, CancellationToken.None, 10);

        await protocol.Send(new AskForShowMessageConnector { Message = "héllo" });

        var head = JObject.Parse(await ReceiveText(server));
        var body = await ReceiveText(server);
        Assert.Equal(nameof(AskForShowMessageConnector), (string)head["MessageType"]);
        // MessageSize counts the UTF-8 bytes of the body, not its characters: é in "héllo" takes
        // two bytes.
        Assert.Equal(Encoding.UTF8.GetByteCount(body), (int)head["MessageSize"]);
        Assert.Equal("héllo", (string)JObject.Parse(body)["Message"]);
    }
}
