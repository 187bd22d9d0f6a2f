/*
 * These tests run a real Connector host against BocasPeer, which serves a login, a WebSocket
 * conversation and a few HTTP files on 127.0.0.1. Each test starts a peer with optional key=value
 * settings and sends one or more frames through AskAsync. It then checks the typed reply, the
 * calls the Recorder monitor logged, the files written to disk, or the paths the Connector
 * fetched. A test's peer is disposed by await using, which ends the socket, stops the host and
 * waits for the run to finish before the next peer starts.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Garrera.Connector.CommandLine.RunCommand;
using Garrera.Connector.Common.FileSytem;
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Protocols;
using JWT.Algorithms;
using JWT.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static Garrera.Gateway.CloudContracts.SocketFrames;
using static Garrera.Gateway.CloudContracts.TaskFrames;

namespace Garrera.Connector.Tests;

/// <summary>
/// Covers one frame type per test, from identification and configuration through downloads, remote
/// jobs, updates, task cancellation and Ping.
/// </summary>
public class BocasConversationTests
{
    /// <summary>
    /// Reading BocasPeer.LocalAppData runs BocasPeer's static constructor first, so XDG_DATA_HOME
    /// already points at the per-process scratch folder before any test reads or writes this file.
    /// </summary>
    private static readonly string IdentificationFile = Path.Combine(BocasPeer.LocalAppData, "GarreraSoftware", "ConnectorIdentification.dat");

    /// <summary>
    /// Holds the GarreraJob script the remote-execution test runs when GarreraInstallDirectory
    /// points here.
    /// </summary>
    private static readonly string GarreraJobFolder = Path.Combine(RepositoryRoot(), "stubs", "GarreraJob");

    /// <summary>
    /// Walks up from the test binaries' folder, one parent at a time, until a folder contains
    /// "stubs". If no ancestor has one, the walk reaches null at the filesystem root and
    /// Path.Combine throws.
    /// </summary>
    private static string RepositoryRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>
    /// The scratch folder may not exist yet, so it is created before the JWT is written.
    /// </summary>
    private static string SignedIdentification(RSA key, Guid connectorUid)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(IdentificationFile));
        // The one RSA key signs the token as RS256 with a single ConnectorUid claim; the encoded
        // token is the whole content of the identification file.
        var jwt = new JwtBuilder().WithAlgorithm(new RS256Algorithm(key, key)).AddClaim("ConnectorUid", connectorUid.ToString()).Encode();
        File.WriteAllText(IdentificationFile, jwt);
        // ToXmlString(false) exports only the public parameters, which is what SetJwtPublicKey
        // takes for verification.
        return key.ToXmlString(false);
    }

    /// <summary>A GarreraJob.exe that takes two seconds, in a folder of its own.</summary>
    internal static string SlowGarreraJobFolder()
    {
        // Each caller gets a fresh folder and deletes it in its finally block.
        var folder = Directory.CreateTempSubdirectory("garrera-slowjob-").FullName;
        var job = Path.Combine(folder, "GarreraJob.exe");
        // A shell script under the .exe name: it sleeps two seconds, then echoes "slow" and its
        // arguments, so the argument "x" gives the output "slow x\n".
        File.WriteAllText(job, "#!/bin/sh\nsleep 2\necho slow $*\n");
        // Without the user-execute bit the script could not be started as a program.
        File.SetUnixFileMode(job, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return folder;
    }

    /// <summary>
    /// Polls until done holds, at most 101 times with 100 ms pauses, which is about ten seconds.
    /// The last value is returned even when done never held, so the caller's own assertion reports
    /// what was seen.
    /// </summary>
    internal static async Task<T> Eventually<T>(Func<Task<T>> ask, Func<T, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var value = await ask();
            // At i == 100 the value is returned without a further delay, whatever done says.
            if (done(value) || i == 100) return value;
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// The peer answers GET /files/{name} with "content of {name}". The reply only carries a
    /// TaskId; the file is written later by that task.
    /// </summary>
    private static Task<AnswerForFileDownload> Download(BocasPeer peer, string name, string target) =>
        peer.AskAsync<AnswerForFileDownload>(new AskForFileDownload
        {
            Parameters = new FileDownloadParameters { UriToDownload = new Uri(peer.Uri + "files/" + name), TargetLocation = target }
        });

    [Fact]
    public async Task AskForProxyVersion_is_answered_with_the_agent_versions()
    {
        await using var peer = await BocasPeer.StartAsync();

        var answer = await peer.AskAsync<AnswerForProxyVersion>(new AskForProxyVersion());

        // The version must equal the file version of the test assembly, since both are built from
        // the same source.
        Assert.Equal(ThisAssembly.AssemblyFileVersion, answer.ProxyPublishVersion);
        Assert.Equal(Environment.MachineName, answer.MachineName);
        Assert.True(answer.AgentAcceptsConfigCommand);
    }

    [Fact]
    public async Task SetJwtPublicKey_makes_an_identification_signed_with_another_key_read_as_corrupt()
    {
        await using var peer = await BocasPeer.StartAsync();
        using var signer = RSA.Create(2048);
        using var other = RSA.Create(2048);
        // The identification file is signed with signer, but the verifying key set below is
        // other's, so the signature check must fail.
        SignedIdentification(signer, Guid.NewGuid());

        await peer.AskAsync<SetJwtPublicKeyResponse>(new SetJwtPublicKey { PublicKey = other.ToXmlString(false) });
        var answer = await peer.AskAsync<AnswerForConnectorIdentification>(new AskForConnectorIdentification());

        // A signature mismatch is reported as a corrupt file, not as an exception in the
        // conversation.
        Assert.False(answer.IdentificationSuccessFullyRead);
        Assert.Equal("The ConnectorIdentification.dat file was corrupt", answer.IdentificationReadError);
    }

    [Fact]
    public async Task AskForConnectorIdentification_reads_the_JWT_file_verified_with_the_public_key()
    {
        await using var peer = await BocasPeer.StartAsync();
        using var key = RSA.Create(2048);
        var uid = Guid.NewGuid();
        var publicKey = SignedIdentification(key, uid);

        await peer.AskAsync<SetJwtPublicKeyResponse>(new SetJwtPublicKey { PublicKey = publicKey });
        var answer = await peer.AskAsync<AnswerForConnectorIdentification>(new AskForConnectorIdentification());

        // The read error is passed as the message so that a failure shows why the file was
        // refused.
        Assert.True(answer.IdentificationSuccessFullyRead, answer.IdentificationReadError);
        Assert.Equal(uid.ToString(), (string)answer.Identification["ConnectorUid"]);
        Assert.Equal(IdentificationFile, answer.LocalPathToJwtIdentificationFile);
        // The fingerprint on this machine is the machine name.
        Assert.Equal(Environment.MachineName, answer.ActualFingerprint);
    }

    [Fact]
    public async Task SetConnectorIdentification_writes_the_JWT_file_and_takes_the_identity()
    {
        await using var peer = await BocasPeer.StartAsync();
        var uid = Guid.NewGuid();

        // The Jwt here is not a valid token; the test shows the text is stored as it stands and
        // the identity is taken from the Identification object.
        await peer.AskAsync<SetConnectorIdentificationResponse>(new SetConnectorIdentification
        {
            Identification = new JObject { ["ConnectorUid"] = uid.ToString() },
            Jwt = "head.body.signature"
        });
        var version = await peer.AskAsync<AnswerForProxyVersion>(new AskForProxyVersion());

        Assert.Equal("head.body.signature", File.ReadAllText(IdentificationFile));
        Assert.Equal(uid, version.UIdProxy);
        // The Recorder logs each monitor call as its method name followed by its arguments joined
        // with spaces.
        Assert.Contains("SetProxyUid " + uid, peer.Monitored);
    }

    [Fact]
    public async Task AskForProxyConfig_is_answered_with_the_configuration_and_the_account()
    {
        // Settings are passed to Program.BuildHost as key=value, after the Endpoint setting
        // BocasPeer adds.
        await using var peer = await BocasPeer.StartAsync("ProxyConfigProbe=42");

        var answer = await peer.AskAsync<AnswerForProxyConfig>(new AskForProxyConfig());

        Assert.Equal("42", answer.Config["ProxyConfigProbe"]);
        // The config answer also carries the account the Connector runs under, under the key
        // account:WindowsIdentityName.
        Assert.Equal(Environment.UserName, answer.Config["account:WindowsIdentityName"]);
        Assert.True(answer.ProxyUsesCustomConfiguration);
    }

    [Fact]
    public async Task AskForGarreraInstallation_is_answered_from_the_configured_installation()
    {
        await using var peer = await BocasPeer.StartAsync("GarreraInstallDirectory=/opt/garrera", "GarreraDatabaseServerName=dbhost");

        var answer = await peer.AskAsync<AnswerForGarreraInstallation>(new AskForGarreraInstallation());

        Assert.Equal("/opt/garrera", answer.GarreraInstallDirectory);
        Assert.Equal("dbhost", answer.GarreraServerName);
        // ServiceController.GetServices returns an empty array on this machine, so the database
        // service is never reported as running.
        Assert.False(answer.Garrera5DBServiceRunning);
    }

    [Fact]
    public async Task AskForShowMessageConnector_writes_the_message_to_the_monitor()
    {
        await using var peer = await BocasPeer.StartAsync();

        await peer.AskAsync<AnswerForShowMessageConnector>(new AskForShowMessageConnector { Message = "Goedemorgen" });

        Assert.Contains("Info Goedemorgen", peer.Monitored);
    }

    [Fact]
    public async Task AskSignalStartupSequenceCompleted_stores_the_licence_number_in_the_identification()
    {
        await using var peer = await BocasPeer.StartAsync();
        // An identification is set first so that the licence number has an identification to be
        // stored in.
        await peer.AskAsync<SetConnectorIdentificationResponse>(new SetConnectorIdentification
        {
            Identification = new JObject { ["ConnectorUid"] = Guid.NewGuid().ToString() },
            Jwt = "head.body.signature"
        });

        await peer.AskAsync<AnswerSignalStartupSequenceCompleted>(new AskSignalStartupSequenceCompleted { LicentieNummer = new LicentieNummer("4711") });
        var identification = await peer.AskAsync<AnswerForConnectorIdentification>(new AskForConnectorIdentification());

        Assert.Equal("4711", (string)identification.Identification["LicentieNummer"]);
        Assert.Contains("SetLicentie 4711", peer.Monitored);
    }

    [Fact]
    public async Task AskForFileDownload_starts_a_task_that_fetches_the_file()
    {
        await using var peer = await BocasPeer.StartAsync();
        // A fresh GUID name keeps runs from finding an earlier target; File.Delete in finally does
        // not throw if the file was never written.
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        try
        {
            var answer = await Download(peer, "artikel.txt", target);

            Assert.NotEqual(Guid.Empty, answer.TaskId);
            // An empty string stands for "not there yet", so the poll ends only once the file
            // exists and has content.
            var content = await Eventually(async () => File.Exists(target) ? await File.ReadAllTextAsync(target) : "", c => c.Length > 0);
            Assert.Equal("content of artikel.txt", content);
        }
        finally
        {
            File.Delete(target);
        }
    }

    [Fact]
    public async Task AskForRemoteGarreraJobExecution_runs_GarreraJob_from_the_install_directory()
    {
        await using var peer = await BocasPeer.StartAsync("GarreraInstallDirectory=" + GarreraJobFolder);

        var answer = await peer.AskAsync<AnswerForRemoteGarreraJobExecution>(new AskForRemoteGarreraJobExecution { Arguments = "/admin Demoart /run 7" });

        Assert.Equal("GarreraJob /admin Demoart /run 7\n", answer.Output);
        Assert.Equal("", answer.Errors);
    }

    [Fact]
    public async Task AskForRemoteUpdate_unpacks_the_package_beside_bin_and_writes_the_update_script_for_its_version()
    {
        var root = ConnectorWellKnownDirectory.ConnectorRootPath.GetDirectory();
        var temp = Path.Combine(root, "data", "Temp");
        // Folders left by an earlier run are removed first; otherwise the existence checks below
        // could pass on stale files.
        foreach (var folder in new[] { temp, Path.Combine(root, "bin.9.9.9"), Path.Combine(root, "externals.9.9.9") })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        await using var peer = await BocasPeer.StartAsync();
        using (var package = new MemoryStream())
        {
            // The archive must be disposed before ToArray, because ZipArchive writes its central
            // directory on dispose.
            using (var zip = new System.IO.Compression.ZipArchive(package, System.IO.Compression.ZipArchiveMode.Create))
            {
                // The template uses three placeholders: the downloaded version, the update log
                // path and the running version.
                using (var template = new StreamWriter(zip.CreateEntry("bin/update.cmd.template").Open()))
                    template.Write("copy bin._DOWNLOAD_CONNECTOR_VERSION_ bin > _UPDATE_LOG_ & rd bin._EXIST_CONNECTOR_VERSION_");
                using (var external = new StreamWriter(zip.CreateEntry("externals/tool.txt").Open()))
                    external.Write("tool");
            }
            peer.Packages["upd.zip"] = package.ToArray();
        }

        var answer = await peer.AskAsync<AnswerForRemoteUpdate>(new AskForRemoteUpdate
        {
            Parameters = new FileDownloadParameters { UriToDownload = new Uri(peer.Uri + "update/upd.zip"), TargetVersion = "9.9.9" }
        });

        Assert.True(answer.Success);
        var script = Path.Combine(temp, "_update.cmd");
        // The script is written after the reply, so the test polls for it.
        Assert.True(await Eventually(() => Task.FromResult(File.Exists(script)), done => done));
        // Traced: _DOWNLOAD_CONNECTOR_VERSION_ becomes 9.9.9, _UPDATE_LOG_ becomes a SelfUpdate
        // log under data/Log with a digits-only stamp, and _EXIST_CONNECTOR_VERSION_ becomes the
        // running assembly's file version.
        Assert.Matches(@"^copy bin\.9\.9\.9 bin > .*/data/Log/SelfUpdate-\d{8}-\d{6}\.log & rd bin\." + Regex.Escape(ThisAssembly.AssemblyFileVersion) + "$", File.ReadAllText(script));
        // The externals folder is unpacked into a folder named after the target version under
        // data/Temp, and also beside bin as externals.9.9.9.
        Assert.True(File.Exists(Path.Combine(temp, "9.9.9", "externals", "tool.txt")));
        Assert.True(File.Exists(Path.Combine(root, "bin.9.9.9", "update.cmd.template")));
        Assert.Equal("tool", File.ReadAllText(Path.Combine(root, "externals.9.9.9", "tool.txt")));
    }

    [Fact]
    public async Task AskForTaskCancellation_cancels_a_task_and_takes_it_off_the_board()
    {
        await using var peer = await BocasPeer.StartAsync();
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        try
        {
            var download = await Download(peer, "a.txt", target);

            // The download is cancelled right after it was started, while its task is still on the
            // board.
            var answer = await peer.AskAsync<AnswerForTaskCancellation>(new AskForTaskCancellation { TaskId = download.TaskId });
            var pong = await peer.AskAsync<Pong>(new Ping { Info = "?" });

            Assert.True(answer.TaskCanceled);
            Assert.DoesNotContain(download.TaskId, pong.TaskStatusses.Keys);
        }
        finally
        {
            File.Delete(target);
        }
    }

    [Fact]
    public async Task AskSetAgentConfigOptions_sets_how_long_a_reply_may_take()
    {
        var slowJob = SlowGarreraJobFolder();
        try
        {
            // The reply limit starts at one second, shorter than the two-second job.
            await using var peer = await BocasPeer.StartAsync("BocasConversation:ReplyMustArriveInNumberOfSeconds=1", "GarreraInstallDirectory=" + slowJob);

            // Raising the limit to ten seconds lets the slow job answer normally; with the
            // one-second limit it gets an AnswerException instead (see the rule tests).
            await peer.AskAsync<AnswerSetAgentConfigOptions>(new AskSetAgentConfigOptions { ReplyMustArriveInNumberOfSeconds = 10 });
            var answer = await peer.AskAsync<AnswerForRemoteGarreraJobExecution>(new AskForRemoteGarreraJobExecution { Arguments = "x" });

            Assert.Equal("slow x\n", answer.Output);
        }
        finally
        {
            Directory.Delete(slowJob, true);
        }
    }

    [Fact]
    public async Task Ping_is_answered_with_the_status_of_the_tasks_and_drops_the_finished_ones()
    {
        await using var peer = await BocasPeer.StartAsync();
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        try
        {
            var download = await Download(peer, "a.txt", target);

            // Polls until the download shows as completed or has already left the board; the
            // assertions below need the Pong that still lists it as completed.
            var pong = await Eventually(() => peer.AskAsync<Pong>(new Ping { Info = "hallo" }), p => !p.TaskStatusses.ContainsKey(download.TaskId) ||
                p.TaskStatusses[download.TaskId].TaskStatus == TaskStatus.RanToCompletion);
            var next = await peer.AskAsync<Pong>(new Ping { Info = "hallo" });

            // Ping echoes its Info with "!" appended: "hallo" comes back as "hallo!".
            Assert.Equal("hallo!", pong.Info);
            var status = Assert.IsType<FileDownloadProgress>(pong.TaskStatusses[download.TaskId]);
            Assert.Equal(TaskStatus.RanToCompletion, status.TaskStatus);
            Assert.Equal(target, status.DownloadLocation);
            // A finished task is reported once more and is then dropped, so the next Pong lists no
            // tasks.
            Assert.Empty(next.TaskStatusses);
        }
        finally
        {
            File.Delete(target);
        }
    }

    [Fact]
    public async Task SimulateException_is_answered_with_an_AnswerException_carrying_the_message()
    {
        await using var peer = await BocasPeer.StartAsync();

        // The handler's failure is sent back as an AnswerException, and AskAsync's typed receive
        // takes it as the reply.
        var answer = await peer.AskAsync<AnswerException>(new SimulateException { Melding = "Expres fout" });

        Assert.Equal("Expres fout", answer.RemoteExceptionMessage);
        Assert.Equal(nameof(SimulateException), answer.RequestTypeName);
    }
}

/// <summary>
/// Rules of the conversation as a whole: login, retries, unknown frames, reply time limit, download
/// failures, framing under concurrency and cancelling an unknown task.
/// </summary>
public class BocasConversationRuleTests
{
    [Fact]
    public async Task A_login_that_Bocas_refuses_throws_BocasLoginFailedException()
    {
        await using var peer = await BocasPeer.StartAsync();
        // The factory is resolved from the Connector's own container, so the login goes through
        // the same HTTP setup as a real run.
        var home = peer.ConnectorHost.Services.GetRequiredService<HomeService.Factory>()(peer.Uri, null);

        // The peer answers 401 Unauthorized when the user name or password is empty, and the empty
        // password here triggers that.
        var refused = await Assert.ThrowsAsync<BocasLoginFailedException>(() => home.LoginAsync("someuser@mail.example", "", CancellationToken.None));

        Assert.Contains("401", refused.Message);
    }

    [Fact]
    public async Task The_worker_retries_after_delays_that_double_from_two_tenths_of_a_second()
    {
        // An empty Endpoint gives the worker nothing to reach, so every conversation attempt ends
        // and is retried.
        using var host = Program.BuildHost(new RunCommandLineOptions { StartupType = "interactive" }, new[] { "BocasConversation:Endpoint=" });
        var monitor = DispatchProxy.Create<ISpecificProxyMonitor, BocasPeer.Recorder>();
        host.Services.GetRequiredService<IMonitorManager>().RegisterMonitor(monitor);
        // Two seconds leave room for the first three waits, 0.2 + 0.4 + 0.8 = 1.4 seconds.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));

        await host.Services.GetRequiredService<IWorker>().RunAsync(stop.Token);

        // Each RetryException call carries the delay as a TimeSpan text just before "The
        // conversation has ended"; the regex picks that token.
        var delays = ((BocasPeer.Recorder)(object)monitor).Calls.Where(c => c.StartsWith("RetryException")).Take(3)
            .Select(c => Regex.Match(c, @" (\S+) The conversation has ended").Groups[1].Value);
        Assert.Equal(new[] { "00:00:00.2000000", "00:00:00.4000000", "00:00:00.8000000" }, delays);
    }

    [Fact]
    public async Task A_frame_of_an_unknown_type_is_ignored_and_the_next_frame_is_answered()
    {
        await using var peer = await BocasPeer.StartAsync();

        // The raw Send takes a type name that no handler knows.
        await (await peer.Bocas).Send("AskForSomethingThatDoesNotExist", new { Vraag = 1 });
        var answer = await peer.AskAsync<Pong>(new Ping { Info = "nog daar" });

        // The Pong still arrives, so the unknown frame did not end the conversation.
        Assert.Equal("nog daar!", answer.Info);
    }

    [Fact]
    public async Task A_handler_slower_than_ReplyMustArriveInNumberOfSeconds_is_answered_with_an_AnswerException()
    {
        var slowJob = BocasConversationTests.SlowGarreraJobFolder();
        try
        {
            // The one-second limit is shorter than the two-second job, so the handler runs past
            // it.
            await using var peer = await BocasPeer.StartAsync("BocasConversation:ReplyMustArriveInNumberOfSeconds=1", "GarreraInstallDirectory=" + slowJob);

            var answer = await peer.AskAsync<AnswerException>(new AskForRemoteGarreraJobExecution { Arguments = "x" });

            Assert.Equal(nameof(AskForRemoteGarreraJobExecution), answer.RequestTypeName);
        }
        finally
        {
            Directory.Delete(slowJob, true);
        }
    }

    [Fact]
    public async Task AskSignalStartupSequenceCompleted_before_any_identification_is_answered()
    {
        await using var peer = await BocasPeer.StartAsync();

        // The test passes if any answer arrives; with no identification set, AskAsync would
        // otherwise time out after 30 seconds.
        await peer.AskAsync<AnswerSignalStartupSequenceCompleted>(new AskSignalStartupSequenceCompleted { LicentieNummer = new LicentieNummer("4711") });
    }

    [Fact]
    public async Task A_download_to_a_file_that_exists_or_that_the_server_does_not_have_fails_and_writes_nothing()
    {
        await using var peer = await BocasPeer.StartAsync();
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        var notFound = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        // The target already exists, so this download must fail and leave the file as it is.
        File.WriteAllText(target, "already here");
        try
        {
            var download = await peer.AskAsync<AnswerForFileDownload>(new AskForFileDownload
            {
                Parameters = new FileDownloadParameters { UriToDownload = new Uri(peer.Uri + "files/a.txt"), TargetLocation = target }
            });
            var pong = await BocasConversationTests.Eventually(() => peer.AskAsync<Pong>(new Ping { Info = "?" }),
                p => p.TaskStatusses[download.TaskId].TaskStatus >= TaskStatus.RanToCompletion);
            // No package is registered under this name, so GET /update/ontbreekt.txt gets a 404.
            await peer.AskAsync<AnswerForFileDownload>(new AskForFileDownload
            {
                Parameters = new FileDownloadParameters { UriToDownload = new Uri(peer.Uri + "update/ontbreekt.txt"), TargetLocation = notFound }
            });
            // The request is seen in Fetched before the Connector has handled the 404; the
            // half-second pause gives it time to finish before notFound is checked.
            await BocasConversationTests.Eventually(() => Task.FromResult(peer.Fetched.Contains("/update/ontbreekt.txt")), fetched => fetched);
            await Task.Delay(500);

            Assert.Equal(TaskStatus.Faulted, pong.TaskStatusses[download.TaskId].TaskStatus);
            Assert.Equal("already here", File.ReadAllText(target));
            Assert.False(File.Exists(notFound));
        }
        finally
        {
            File.Delete(target);
            File.Delete(notFound);
        }
    }

    [Fact]
    public async Task Frames_sent_at_the_same_time_arrive_each_head_followed_by_its_own_body()
    {
        // Port 0 lets the OS pick a free port; the two ends talk over loopback TCP with no HTTP
        // upgrade.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using var client = new System.Net.Sockets.TcpClient();
        await client.ConnectAsync(System.Net.IPAddress.Loopback, ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
        using var server = await listener.AcceptTcpClientAsync();
        // CreateFromStream with isServer false on the client side and true on the server side,
        // with a zero keep-alive interval, so no ping frames are sent.
        var sender = new BocasProtocol(System.Net.WebSockets.WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.Zero), CancellationToken.None, 30);
        var receiver = new BocasProtocol(System.Net.WebSockets.WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.Zero), CancellationToken.None, 30);
        // Traced: i = 9 gives "bericht xx9", since 9 % 7 = 2. Lengths differ, so a head paired
        // with another frame's body would not decode as the same message.
        var messages = Enumerable.Range(0, 300).Select(i => "bericht " + new string('x', i % 7) + i).ToList();

        // All 300 sends run at once on thread-pool tasks, competing for the one socket.
        await Task.WhenAll(messages.Select(m => Task.Run(() => sender.Send(new AskForShowMessageConnector { Message = m })))).WaitAsync(TimeSpan.FromSeconds(10));
        var received = new List<string>();
        foreach (var _ in messages)
            received.Add((await receiver.Receive<AskForShowMessageConnector>().WaitAsync(TimeSpan.FromSeconds(10))).Message);

        // The order in which the concurrent sends arrive is not fixed, so both lists are sorted
        // before comparing; every message must still arrive whole and exactly once.
        Assert.Equal(messages.Order(), received.Order());
    }

    [Fact]
    public async Task Cancelling_a_task_id_that_is_not_running_answers_false()
    {
        await using var peer = await BocasPeer.StartAsync();

        // A new Guid names no task, so nothing can be cancelled.
        var answer = await peer.AskAsync<AnswerForTaskCancellation>(new AskForTaskCancellation { TaskId = Guid.NewGuid() });

        Assert.False(answer.TaskCanceled);
    }
}
