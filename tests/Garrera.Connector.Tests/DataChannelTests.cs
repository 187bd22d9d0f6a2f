/*
 * Integration tests that drive the Connector from both sides: BocasPeer sends it frames, and
 * PuertoPeer receives the data channel and inspector channel it opens, then invokes RPC methods on
 * them by name. Every test starts with OpenAsync, which starts Puerto, starts a Connector whose
 * install directory and database path are the shared Work folder, sends SetAccess with encrypted
 * logins, and waits until the data channel reaches Puerto. The tests then check replies, and also
 * database side effects, files on disk, blobs in an Azurite container and inspector output. The
 * Work folder and the static Demoart context are shared by all tests.
 */
using System.Security.Cryptography;
using System.Text;
using Azure.Storage;
using Azure.Storage.Blobs;
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration.DataChannel.Interfaces;
using Garrera.Gateway.CloudIntegration.Processing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using Xunit;
using static Garrera.Gateway.CloudContracts.SocketFrames;

namespace Garrera.Connector.Tests;

/// <summary>
/// The Connector as Bocas opens it: a data channel to a Puerto peer, the RPC jobs through it, and the
/// inspector channel.
/// </summary>
public class DataChannelTests
{
    /// <summary>
    /// Created once per test run and shared by every test; files written into it get GUID names so
    /// tests do not collide.
    /// </summary>
    private static readonly string Work = Directory.CreateTempSubdirectory("garrera-dc").FullName;

    /// <summary>Bocas and Puerto peers, the Connector's access set, and one open data channel.</summary>
    private sealed class Setup : IAsyncDisposable
    {
        public BocasPeer Bocas;
        public PuertoPeer Puerto;
        public PuertoPeer.Connection Channel;

        /// <summary>The licence number as SetConnectorIdentification would bring it, without writing its file.</summary>
        public void SetLicence(string licentieNummer) =>
            Bocas.ConnectorHost.Services.GetRequiredService<Garrera.Connector.Context.IContext>().Connector.Identification.IdentificationAsJson = new JObject { ["LicentieNummer"] = licentieNummer };

        /// <summary>
        /// Bocas is disposed before Puerto, so the Connector shuts down while its Puerto peer is
        /// still running.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Bocas.DisposeAsync();
            await Puerto.DisposeAsync();
        }
    }

    /// <summary>
    /// Order matters: Puerto must be listening before the open frame names it, arrange runs before
    /// the Connector starts so peer settings are already in place, and SetAccess precedes the open
    /// frame so later calls have logins to run under.
    /// </summary>
    private static async Task<Setup> OpenAsync(Action<PuertoPeer> arrange = null)
    {
        var setup = new Setup { Puerto = await PuertoPeer.StartAsync() };
        // Lets a test change Puerto settings, such as MaxInlineKb, before anything connects.
        arrange?.Invoke(setup.Puerto);
        // The install directory is passed with a trailing slash and the database path without one.
        setup.Bocas = await BocasPeer.StartAsync("GarreraInstallDirectory=" + Work + "/", "GarreraDatabasePath=" + Work);
        await setup.Bocas.AskAsync<AnswerSetAccess>(new SetAccess
        {
            SysteemDba = "sysdba", SysteemDbaPwd = Encrypt("SysDba1"),
            SysteemUser = "sysuser", SysteemUserPwd = Encrypt("SysUser1"),
            AdminDba = "admdba", AdminDbaPwd = Encrypt("AdmDba1"),
            AdminUser = "admuser", AdminUserPwd = Encrypt("AdmUser1"),
            AdminWebServiceUser = "admws", AdminWebServiceUserPwd = Encrypt("AdmWs1"),
            AuthenticationString = Encrypt("auth"),
        });
        // The answer only acknowledges the frame; the channel itself arrives separately at Puerto,
        // which the next line waits for.
        await setup.Bocas.AskAsync<AnswerForOpenDataChannel>(setup.Puerto.OpenFrame());
        setup.Channel = await setup.Puerto.NextDataChannel();
        return setup;
    }

    /// <summary>What Bocas does to the credentials in SetAccess: AES-CBC of the UTF-16 text, as Base64.</summary>
    private static string Encrypt(string text)
    {
        // Key and IV are fixed, so the same text always encrypts to the same Base64 string.
        using var aes = Aes.Create();
        var salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
        // PBKDF2 with SHA-1 derives a 32-byte key, so this is AES-256; the iteration count is the
        // salt's byte length.
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.ASCII.GetBytes("ENCRYPTION_KEY_PLACEHOLDER"), salt, salt.Length, HashAlgorithmName.SHA1, 32);
        var iv = new byte[] { 173, 169, 158, 93, 87, 131, 151, 140, 91, 121, 124, 100, 5, 232, 169, 98 };
        // Encoding.Unicode is UTF-16LE, so each character takes two bytes. For example, "auth"
        // gives 8 bytes, PKCS7 pads them to one 16-byte block, and Base64 turns that into 24
        // characters.
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.Unicode.GetBytes(text), iv, PaddingMode.PKCS7));
    }

    /// <summary>
    /// Creates a test procedure in each database that reports the login it runs under, then checks
    /// which login each kind of call uses.
    /// </summary>
    [Fact]
    public async Task SetAccess_gives_each_role_the_login_its_frames_and_calls_run_under()
    {
        // The frames take the first result set as the names of the others; the web-service call answers the first row.
        foreach (var database in new[] { "QSysteem", "Demoart" })
        {
            // USER() answers "name@host"; SUBSTRING_INDEX with count 1 keeps everything before the
            // first '@', so "admdba@localhost" becomes "admdba".
            await DatabaseFrameTests.ScalarAsync(database, "CREATE OR REPLACE PROCEDURE WieRoeptAan() BEGIN SELECT 'Login'; SELECT SUBSTRING_INDEX(USER(), '@', 1) AS Wie; END");
            // A single result set, because the web-service call reads its result from the first
            // row.
            await DatabaseFrameTests.ScalarAsync(database, "CREATE OR REPLACE PROCEDURE WieRoeptAanPlus() SELECT SUBSTRING_INDEX(USER(), '@', 1) AS Wie");
        }
        await using var s = await OpenAsync();
        // A frame call runs under the system logins for QSysteem and under the admin logins for
        // other databases. RunAsDba picks the dba login over the plain user.
        async Task<string> FrameRunsAs(string database, bool runAsDba)
        {
            var answer = await s.Bocas.AskAsync<ResponseFromStoredProcedure>(new CallStoredProcedure
            {
                Databasenaam = database, Name = "WieRoeptAan", RunAsDba = runAsDba, ResultsetType = ResultType.Set
            });
            Assert.True(answer.Succes, answer.ExceptionMessage);
            // The frame answers a JSON object whose keys come from the first result set. Here that
            // is "Login", and it holds the rows of the second set.
            return (string)JToken.Parse(answer.SerialResult)["Login"][0]["Wie"];
        }

        // A data-channel call runs under the admin web-service login, not under the frame logins.
        var webService = await s.Channel.Invoke<CallStoredProcedureReply>("CallStoredProcedure",
            new CallStoredProcedureCommand { Name = "WieRoeptAanPlus", Result = ResultType.Resultset_Plus }, Demoart);

        // The expected order pairs each database with RunAsDba false, then true.
        Assert.Equal(new[] { "sysuser", "sysdba", "admuser", "admdba" },
            new[] { await FrameRunsAs("QSysteem", false), await FrameRunsAs("QSysteem", true), await FrameRunsAs("Demoart", false), await FrameRunsAs("Demoart", true) });
        Assert.Equal("admws", (string)webService.SerialResult["Wie"]);
    }

    /// <summary>
    /// Checks that a ping reports the Connector's machine name, and that the hello the Connector
    /// sent Puerto named the ping method.
    /// </summary>
    [Fact]
    public async Task PingConnector_answers_the_connectors_identity_and_the_hello_named_its_ping()
    {
        await using var s = await OpenAsync();

        var reply = await s.Channel.Invoke<PingReply>("PingConnector", new PingCommand());

        Assert.True(reply.IsOnline);
        Assert.Equal(Environment.MachineName, reply.ProxyServerName);
        // Puerto records each incoming call as text, so this only checks that some SayHello call
        // carried "pingPong2".
        Assert.Contains(s.Puerto.Calls, c => c.StartsWith("SayHello") && c.Contains("pingPong2"));
    }

    /// <summary>
    /// Shared by the data-channel calls on Demoart, which all run for the Garrera5 user TestUser.
    /// </summary>
    private static readonly CallDatabaseContext Demoart = new() { DatabaseName = "Demoart", Garrera5User = "TestUser" };

    /// <summary>
    /// With no type given, the parameter is sent as Integer.
    /// </summary>
    private static ProxyStoredProcParam Param(string name, string value, string type = "Integer") =>
        new() { Name = name, Value = value, SADbTypeAsText = type };

    /// <summary>
    /// Runs a parent procedure, then a nested procedure once per parent row, with each run's
    /// parameter taken from that row.
    /// </summary>
    [Fact]
    public async Task CallStoredProcedure_runs_the_nested_procedures_and_feeds_each_detail_from_its_parent()
    {
        await using var s = await OpenAsync();
        var command = new CallStoredProcedureCommand
        {
            Name = "VoorbeeldArtikelen",
            Parameters = { Param("pArtSoort", "2") },
            Details =
            {
                new NestedCallGroup
                {
                    // FeedFromParent takes pTekst from the ArtCode column of the current parent
                    // row, so it needs no Value.
                    Name = "VoorbeeldParameters",
                    Parameters = { new ProxyStoredProcParam { Name = "pTekst", FeedFromParent = "ArtCode", SADbTypeAsText = "VarChar" } },
                },
            },
        };

        var reply = await s.Channel.Invoke<CallStoredProcedureReply>("CallStoredProcedure", command, Demoart);

        Assert.True(reply.ExecutedSuccessfully, reply.Melding);
        // Articles of kind 2 are FIETS-01 and BEL-02, and the parent rows appear under the
        // result-set name Artikelen.
        Assert.Equal(new[] { "FIETS-01", "BEL-02" }, reply.SerialResult["Artikelen"].Select(a => (string)a["ArtCode"]));
        // Detail results sit under the detail's name; the first entry, fed from FIETS-01, echoes
        // that code back in its header.
        Assert.Equal("FIETS-01", (string)reply.SerialResult["VoorbeeldParameters"][0]["__HEAD"]["types"][0]);
    }

    /// <summary>
    /// The top call and its detail use the same procedure. The detail passes only pAantal=4, and
    /// its pTekst must come back empty rather than holding the parent's "eerste".
    /// </summary>
    [Fact]
    public async Task A_procedure_called_again_in_the_tree_gets_only_the_values_of_its_own_call()
    {
        await using var s = await OpenAsync();
        var command = new CallStoredProcedureCommand
        {
            Name = "VoorbeeldParameters",
            Result = ResultType.Resultset_Plus,
            Parameters = { Param("pTekst", "eerste", "VarChar(300)"), Param("pAantal", "3") },
            Details = { new NestedCallGroup { Name = "VoorbeeldParameters", Result = ResultType.Resultset_Plus, Parameters = { Param("pAantal", "4") } } },
        };

        var reply = await s.Channel.Invoke<CallStoredProcedureReply>("CallStoredProcedure", command, Demoart);

        Assert.True(reply.ExecutedSuccessfully, reply.Melding);
        // Resultset_Plus puts the first row's columns directly on SerialResult, instead of under a
        // result-set name.
        Assert.Equal("eerste", (string)reply.SerialResult["Tekst"]);
        Assert.Null((string)reply.SerialResult["VoorbeeldParameters"][0]["Tekst"]);
        Assert.Equal(4, (int)reply.SerialResult["VoorbeeldParameters"][0]["Aantal"]);
    }

    /// <summary>
    /// The ":garrera5Registry" suffix makes the value a registry name to look up. An absent name
    /// ("NoSuchValue") must reach the procedure as "", not as null.
    /// </summary>
    [Fact]
    public async Task A_registry_parameter_whose_value_is_not_set_reaches_the_procedure_as_an_empty_string()
    {
        await using var s = await OpenAsync();
        var command = new CallStoredProcedureCommand
        {
            Name = "VoorbeeldParameters",
            Result = ResultType.Resultset_Plus,
            Parameters =
            {
                Param("pTekst:garrera5Registry", "NoSuchValue", "VarChar"), Param("pAantal", "3"), Param("pPrijs", "2.50", "Numeric"),
                Param("pDatum", "2026-12-13", "Date"), Param("pTijd", "10:30:00", "Time"), Param("pMoment", "2026-12-13 10:30:00", "DateTime"),
            },
        };

        var reply = await s.Channel.Invoke<CallStoredProcedureReply>("CallStoredProcedure", command, Demoart);

        Assert.True(reply.ExecutedSuccessfully, reply.Melding);
        Assert.Equal("", (string)reply.SerialResult["Tekst"]);
    }

    /// <summary>Articles of kind 2, with a boolean, paging parameters and the custom fields of table ART.</summary>
    private static CallStoredProcedureCommand ArticleQuery(string filter = null, string order = null, string skip = null, string take = null)
    {
        // A StandardRequest has no procedure name; the Connector builds SQL from the FROM and
        // WHERE clauses and the column list. ApiFieldName is the name in the reply, and filters
        // and sorts refer to it.
        var command = new CallStoredProcedureCommand
        {
            Request = RequestType.StandardRequest,
            SQLQueryFromClause = "tabArtikel",
            SQLQueryWhereClause = " where artsoort = 2",
            ApiFilterExpression = filter,
            ApiOrderExpression = order,
            Columns =
            {
                new() { ApiFieldName = "artikelid", ColumnExpression = "ArtGid", ColumnName = "ArtGid" },
                new() { ApiFieldName = "artikelcode", ColumnExpression = "ArtCode" },
                new() { ApiFieldName = "webartikel", BooleanExpression = "ArtWebArtikel = 1", Type = ColumnType.Boolean },
                new() { ApiFieldName = "Kleur", VrijeRubriek = true },
            },
            CustomFields = new CustomFieldsDescriptor { TableId = "ART", RecordId = "ArtGid" },
        };
        // Skip and Take are recognised by Role. Skip 1 with Take 1 becomes "select top 1 start at
        // 2", because START AT counts from 1.
        if (skip != null)
            command.Parameters.Add(new ProxyStoredProcParam { Name = "Skipper", Value = skip, SADbTypeAsText = "Integer", Role = ParameterRole.Skip });
        if (take != null)
            command.Parameters.Add(new ProxyStoredProcParam { Name = "Taker", Value = take, SADbTypeAsText = "Integer", Role = ParameterRole.Take });
        return command;
    }

    /// <summary>
    /// Checks the row order, a custom field (Kleur) and a boolean column computed from an
    /// expression.
    /// </summary>
    [Fact]
    public async Task ExecuteQuery_answers_the_rows_of_the_query()
    {
        await using var s = await OpenAsync();

        var reply = await s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", ArticleQuery(), Demoart);

        Assert.True(reply.ExecutedSuccessfully, reply.Melding);
        // Query rows come back under "Data", with ApiFieldName as each field's key.
        var rows = reply.SerialResult["Data"];
        Assert.Equal(new[] { 1001, 1002 }, rows.Select(r => (int)r["artikelid"]));
        Assert.Equal("Rood", (string)rows[0]["Kleur"]);
        Assert.True((bool)rows[0]["webartikel"]);
    }

    /// <summary>
    /// Checks that query SQL reaches the inspector as verbose output, that SetInspectorSettings
    /// with LogInfo false stops it, and that StopInspecting closes the inspector channel.
    /// </summary>
    [Fact]
    public async Task The_inspector_receives_monitor_output_its_settings_switch_verbose_off_and_stop_ends_it()
    {
        await using var s = await OpenAsync();
        // The inspector channel opens from its own frame, after the data channel is already open.
        await s.Bocas.AskAsync<AnswerForAgentInspection>(s.Puerto.InspectFrame());
        var inspector = await s.Puerto.NextInspector();
        // Picks out SQL lines and the "daarna" marker and ignores other monitor output.
        static bool SqlOrMarker(InspectorItem item) => item.Text.StartsWith("SQL ") || item.Text == "daarna";

        await s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", ArticleQuery(), Demoart);
        // The first query runs with default settings, so its SQL arrives as a verbose item.
        var verbose = await NextItem(s.Puerto, SqlOrMarker);
        await inspector.Invoke<object>("SetInspectorSettings", new InspectorSettings { LogInfo = false, LogError = true });
        await s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", ArticleQuery(), Demoart);
        // The marker is written after the second query. If the next wanted item is the marker, the
        // second query's SQL was not sent to the inspector.
        await inspector.Invoke<object>("WriteToMonitor", "daarna");
        var next = await NextItem(s.Puerto, SqlOrMarker);
        // StopInspecting closes the channel, maybe before its answer leaves.
        await inspector.Invoke<object>("StopInspecting").ContinueWith(_ => { });

        Assert.Equal(LogArea.Verbose, verbose.LogArea);
        Assert.Equal("daarna", next.Text);
        // Waits until the inspector's RPC connection has ended; ContinueWith ignores whether it
        // ended with a fault.
        await inspector.Rpc.Completion.ContinueWith(_ => { }).WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Skips items until one matches. One 20-second token covers every read, so a stream that never
    /// matches ends in an OperationCanceledException rather than hanging.
    /// </summary>
    private static async Task<InspectorItem> NextItem(PuertoPeer puerto, Func<InspectorItem, bool> wanted)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            var item = await puerto.InspectorItems.Reader.ReadAsync(timeout.Token);
            if (wanted(item))
                return item;
        }
    }

    /// <summary>
    /// Record 1 names factuur-1001.txt; record 2 names a file that does not exist.
    /// </summary>
    [Fact]
    public async Task GetDigitaalArchiefFile_answers_the_bytes_of_the_file_the_record_names()
    {
        await using var s = await OpenAsync();

        GetDigitaalArchiefReply reply;
        // The file open in another program, for reading and writing.
        using (File.Open("/tmp/garrera-files/archief/factuur-1001.txt", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            reply = await s.Channel.Invoke<GetDigitaalArchiefReply>("GetDigitaalArchiefFile", new GetDigitaalArchiefCommand { AdminCode = "Demoart", DigitaalArchiefId = 1 });
        // A missing file is reported in ReasonFailed, not thrown.
        var missing = await s.Channel.Invoke<GetDigitaalArchiefReply>("GetDigitaalArchiefFile", new GetDigitaalArchiefCommand { AdminCode = "Demoart", DigitaalArchiefId = 2 });

        Assert.True(reply.ExecutedSuccessfully, reply.ReasonFailed);
        Assert.Equal("factuur-1001.txt", reply.FileName);
        Assert.Equal(File.ReadAllBytes("/tmp/garrera-files/archief/factuur-1001.txt"), reply.FileInBytes);
        Assert.Equal("The file linked to the digitaal archief does not exist", missing.ReasonFailed);
    }

    /// <summary>
    /// Checks that a download from Puerto's file URI lands at the destination, and that a wrong URI
    /// throws and creates nothing.
    /// </summary>
    [Fact]
    public async Task TransferFile_downloads_the_file_to_the_destination()
    {
        await using var s = await OpenAsync();
        var target = Path.Combine(Work, Guid.NewGuid() + ".txt");

        var reply = await s.Channel.Invoke<TransferFileCommandReply>("TransferFile", new TransferFileCommand { FileToTransfer = s.Puerto.FilesUri + "a.txt", DestinationPath = target });
        var notFound = Path.Combine(Work, Guid.NewGuid() + ".txt");
        // Swapping /files/ for /nergens/ points at a path Puerto does not serve; the failure
        // arrives as a RemoteInvocationException.
        await Assert.ThrowsAsync<RemoteInvocationException>(() => s.Channel.Invoke<TransferFileCommandReply>("TransferFile", new TransferFileCommand { FileToTransfer = s.Puerto.FilesUri.Replace("/files/", "/nergens/") + "a.txt", DestinationPath = notFound }));

        Assert.Equal(target, reply.LocalPathOfFile);
        Assert.Equal("inhoud van a.txt", File.ReadAllText(target));
        Assert.False(File.Exists(notFound));
    }

    /// <summary>
    /// The target sits in a new GUID directory that does not exist yet, so the move has to create
    /// it.
    /// </summary>
    [Fact]
    public async Task MoveFile_moves_the_file_to_a_free_target()
    {
        await using var s = await OpenAsync();
        var (source, target) = (NewFile("bron"), Path.Combine(Work, Guid.NewGuid().ToString(), "doel.txt"));

        await MoveAsync(s, source, target, FileAlreadyExistsActions.Overwrite);

        Assert.Equal("bron", File.ReadAllText(target));
        Assert.False(File.Exists(source));
    }

    /// <summary>
    /// Calls are ordered: Ignore and the error action come first, while the target still holds
    /// "doel", so the check that follows proves both left it alone.
    /// </summary>
    [Fact]
    public async Task MoveFile_onto_an_existing_file_does_what_the_action_says()
    {
        await using var s = await OpenAsync();
        var target = NewFile("doel");

        // Ignore answers normally but reports that nothing was copied.
        var (ignored, _) = await MoveAsync(s, NewFile("een"), target, FileAlreadyExistsActions.Ignore);
        // ReturnErrorOccurered surfaces as a remote exception, which MoveAsync returns as a
        // message.
        var (_, refused) = await MoveAsync(s, NewFile("twee"), target, FileAlreadyExistsActions.ReturnErrorOccurered);
        Assert.Equal("doel", File.ReadAllText(target));
        await MoveAsync(s, NewFile("drie"), target, FileAlreadyExistsActions.CreateNew);
        await MoveAsync(s, NewFile("vier"), target, FileAlreadyExistsActions.Overwrite);

        Assert.False(ignored.FileWasSuccessfullyCopied);
        Assert.Equal("There was already an existent file on the target location.", ignored.FileNotCopiedReason);
        Assert.Contains("A file already exists on the target location", refused);
        // CreateNew keeps the existing file and picks a numbered name. For example, "x.txt"
        // becomes "x (1).txt": ChangeExtension with null strips ".txt", and " (1).txt" is
        // appended.
        Assert.Equal("drie", File.ReadAllText(Path.ChangeExtension(target, null) + " (1).txt"));
        Assert.Equal("vier", File.ReadAllText(target));
    }

    /// <summary>
    /// Returns either the reply or the remote error message, so tests can assert on both; only
    /// RemoteInvocationException is caught, and other failures still propagate.
    /// </summary>
    private static async Task<(MoveFileOnProxyCommandReply reply, string error)> MoveAsync(Setup s, string source, string target, FileAlreadyExistsActions action)
    {
        // The contract carries the action as an int, so the enum is cast.
        var command = new MoveFileOnProxyCommand { FileToMove = source, TargetLocationForFile = target, ActionWhenTargetLocationAlreadyExists = (int)action };
        try
        {
            return (await s.Channel.Invoke<MoveFileOnProxyCommandReply>("MoveFile", command), null);
        }
        catch (RemoteInvocationException e)
        {
            return (null, e.Message);
        }
    }

    /// <summary>
    /// Each call writes a new file in Work with a unique name, so moves never collide.
    /// </summary>
    private static string NewFile(string content)
    {
        var path = Path.Combine(Work, Guid.NewGuid() + ".txt");
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// A shell script named GarreraJob.exe in the install directory stands in for the job.
    /// File.SetUnixFileMode is Unix-only, so this test cannot run on Windows.
    /// </summary>
    [Fact]
    public async Task CallGarreraJob_runs_GarreraJob_in_the_install_directory_with_the_arguments()
    {
        File.WriteAllText(Path.Combine(Work, "GarreraJob.exe"), "#!/bin/sh\necho \"job $*\"\n");
        File.SetUnixFileMode(Path.Combine(Work, "GarreraJob.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        await using var s = await OpenAsync();

        // A job that cannot start fails; the jobs after it still run.
        File.SetUnixFileMode(Path.Combine(Work, "GarreraJob.exe"), UnixFileMode.UserRead);
        // Without the execute bit the process cannot start, and the call fails remotely.
        await Assert.ThrowsAsync<RemoteInvocationException>(() => s.Channel.Invoke<GarreraJobReply>("CallGarreraJob", new GarreraJobCommand { Arguments = "/taak=Import" }));
        File.SetUnixFileMode(Path.Combine(Work, "GarreraJob.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

        // The 20-second limit stops the test from hanging if a failed start blocks the jobs queued
        // after it.
        var reply = await s.Channel.Invoke<GarreraJobReply>("CallGarreraJob", new GarreraJobCommand { Arguments = "/taak=Export" }).WaitAsync(TimeSpan.FromSeconds(20));

        Assert.True(reply.ExecutedSuccessfully, reply.Errors);
        // The script echoes "job" followed by its arguments, so the argument string reaches it
        // unchanged.
        Assert.Equal("job /taak=Export", reply.Output.Trim());
    }

    /// <summary>Needs Azurite (stubs/azurite/start-azurite.sh).</summary>
    [Fact]
    public async Task CallGarreraTelemetry_uploads_the_pickup_files_to_the_blob_container()
    {
        await using var s = await OpenAsync();
        // The licence number becomes the blob name prefix, so the file is uploaded as
        // "L4711/GarreraTelemetryLog1.txt".
        s.SetLicence("L4711");
        // The pickup folder is Telemetry/Pickup under the install directory (Work).
        var pickup = Directory.CreateDirectory(Path.Combine(Work, "Telemetry", "Pickup")).FullName;
        File.WriteAllText(Path.Combine(pickup, "GarreraTelemetryLog1.txt"), "telemetrie");
        // Format "N" gives 32 hex digits with no hyphens. The 41-character result meets the blob
        // container rules for lowercase letters and digits and 3 to 63 characters, and a new
        // container per run keeps old blobs out.
        var container = "telemetry" + Guid.NewGuid().ToString("N");

        var reply = await s.Channel.Invoke<GarreraTelemetryReply>("CallGarreraTelemetry", new GarreraTelemetryCommand
        {
            StorageEndPoint = PuertoPeer.AzuriteBlobs, StorageAccountName = "devstoreaccount1", StorageAccountKey = PuertoPeer.AzuriteKey,
            StorageContainerName = container, DeleteFiles = true,
        });

        // Errors is "" on success, not null, and FileCount is unsigned.
        Assert.Equal("", reply.Errors);
        Assert.Equal(1u, reply.FileCount);
        var blob = new BlobContainerClient(new Uri(PuertoPeer.AzuriteBlobs + "/" + container), new StorageSharedKeyCredential("devstoreaccount1", PuertoPeer.AzuriteKey))
            .GetBlobClient("L4711/GarreraTelemetryLog1.txt");
        Assert.Equal("telemetrie", (await blob.DownloadContentAsync()).Value.Content.ToString());
        Assert.False(File.Exists(Path.Combine(pickup, "GarreraTelemetryLog1.txt")));
    }

    /// <summary>
    /// Parameters come back in declaration order, with their DbType names; an unknown procedure is
    /// reported through Succes and ExceptionMessage, not thrown.
    /// </summary>
    [Fact]
    public async Task FetchParametersFromStoredProcedure_describes_the_parameters_of_the_procedure()
    {
        await using var s = await OpenAsync();
        var database = new FetchParametersFromStoredProcedureContext { DatabaseName = "Demoart" };

        var reply = await s.Channel.Invoke<FetchParametersFromStoredProcedureReply>("FetchParametersFromStoredProcedure", new FetchParametersFromStoredProcedureCommand { Name = "VoorbeeldParameters" }, database);
        var unknown = await s.Channel.Invoke<FetchParametersFromStoredProcedureReply>("FetchParametersFromStoredProcedure", new FetchParametersFromStoredProcedureCommand { Name = "BestaatNiet" }, database);

        Assert.True(reply.Succes, reply.ExceptionMessage);
        Assert.Equal(new[] { "pTekst", "pAantal", "pPrijs", "pDatum", "pTijd", "pMoment" }, reply.Parameters.Select(p => p.ParameterName));
        Assert.Equal(new[] { "AnsiString", "Int32", "Decimal", "Date", "Time", "DateTime" }, reply.Parameters.Select(p => p.DbType));
        Assert.False(unknown.Succes);
        Assert.NotEmpty(unknown.ExceptionMessage);
    }

    /// <summary>
    /// Places a procedure from a script, then calls it through the data channel: pGetal 21 doubles
    /// to 42, giving "dubbel 42".
    /// </summary>
    [Fact]
    public async Task PlaceStoredProcedure_runs_the_script_so_the_procedure_answers_as_a_result_set()
    {
        await using var s = await OpenAsync();
        var script = new PlaceStoredProcedureCommand { Name = "TestGeplaatst", SqlBody = "CREATE OR REPLACE PROCEDURE TestGeplaatst(IN pGetal INT) SELECT CONCAT('dubbel ', pGetal * 2) AS Dubbel" };

        var reply = await s.Channel.Invoke<PlaceStoredProcedureReply>("PlaceStoredProcedure", script, new PlaceStoredProcedureContext { DatabaseName = "Demoart" });
        var call = await s.Channel.Invoke<CallStoredProcedureReply>("CallStoredProcedure",
            new CallStoredProcedureCommand { Name = "TestGeplaatst", Parameters = { Param("pGetal", "21") }, Result = ResultType.Resultset_Plus }, Demoart);

        Assert.True(reply.Succes, reply.ExceptionMessage);
        Assert.Equal("dubbel 42", (string)call.SerialResult["Dubbel"]);
    }

    /// <summary>Needs Azurite (stubs/azurite/start-azurite.sh).</summary>
    [Fact]
    public async Task ExecuteQuery_converts_pictures_and_file_contents_inline_or_through_blob_storage()
    {
        // 3000 bytes is more than the 1 KB inline limit set below, so this file must go through
        // blob storage. The values 0 to 2999 wrap to bytes 0 to 255.
        var large = Path.Combine(Work, "groot.bin");
        File.WriteAllBytes(large, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
        // A 200×100 landscape image, saved into the pictures folder and referenced later by bare
        // file name.
        using (var landscape = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(200, 100))
            await SixLabors.ImageSharp.ImageExtensions.SaveAsPngAsync(landscape, "/tmp/garrera-files/plaatjes/liggend.png");
        // MaxInlineKb is set through arrange, so it is in place before the Connector opens the
        // channel.
        await using var s = await OpenAsync(puerto => puerto.MaxInlineKb = 1);
        s.SetLicence("L4711");
        var command = new CallStoredProcedureCommand
        {
            SQLQueryFromClause = "tabArtikel where ArtGid = 1001",
            Columns =
            {
                new() { ApiFieldName = "plaatje", ColumnExpression = "ArtAfbeeldingGroot", Type = ColumnType.ArticlePictureFromDiskResized },
                new() { ApiFieldName = "liggend", ColumnExpression = "'liggend.png'", Type = ColumnType.ArticlePictureFromDiskResized },
                new() { ApiFieldName = "factuur", ColumnExpression = "'/tmp/garrera-files/archief/factuur-1001.txt'", Type = ColumnType.FilePathToBase64JsonMessage },
                new() { ApiFieldName = "groot", ColumnExpression = $"'{large}'", Type = ColumnType.FilePathToBase64JsonMessage },
            },
            Parameters =
            {
                new ProxyStoredProcParam { Name = "plaatje_WIDTH", Value = "10", Role = ParameterRole.ColumnWidth },
                new ProxyStoredProcParam { Name = "liggend_WIDTH", Value = "50", Role = ParameterRole.ColumnWidth },
                new ProxyStoredProcParam { Name = "liggend_HEIGHT", Value = "10", Role = ParameterRole.ColumnHeight },
            },
        };

        var row = (await s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", command, Demoart)).SerialResult["Data"][0];

        using var picture = SixLabors.ImageSharp.Image.Load(Convert.FromBase64String((string)row["plaatje"]));
        // Only a width of 10 is given for plaatje, so the width comes out at exactly 10.
        Assert.Equal(10, picture.Width);
        using var landscapePicture = SixLabors.ImageSharp.Image.Load(Convert.FromBase64String((string)row["liggend"]));
        // The box is 50×10 and the image is 2:1, so the height limit wins: 10 high by 20 wide,
        // keeping the aspect ratio.
        Assert.Equal((20, 10), (landscapePicture.Width, landscapePicture.Height));
        // Files under the inline limit come back as Base64 in an object next to their other
        // fields.
        Assert.Equal(File.ReadAllBytes("/tmp/garrera-files/archief/factuur-1001.txt"), Convert.FromBase64String((string)row["factuur"]["Base64"]));
        // A file over the limit gets no Base64, but a DownloadId naming its blob in the
        // "filecontent" container under the licence prefix.
        Assert.Null(row["groot"]["Base64"]);
        var blob = new BlobContainerClient(new Uri(PuertoPeer.AzuriteBlobs + "/filecontent"), new StorageSharedKeyCredential("devstoreaccount1", PuertoPeer.AzuriteKey))
            .GetBlobClient("L4711/" + (string)row["groot"]["DownloadId"]);
        // The upload may finish after the reply, so this polls up to 100 times with 100 ms between
        // checks, roughly 10 seconds.
        for (var i = 0; i < 100 && !(await blob.ExistsAsync()).Value; i++)
            await Task.Delay(100);
        Assert.Equal(File.ReadAllBytes(large), (await blob.DownloadContentAsync()).Value.Content.ToArray());
    }

    /// <summary>
    /// The inspector is opened only so the generated SQL can be read from the monitor stream.
    /// </summary>
    [Fact]
    public async Task The_query_builder_puts_filter_order_paging_and_custom_fields_into_the_SQL()
    {
        await using var s = await OpenAsync();
        await s.Bocas.AskAsync<AnswerForAgentInspection>(s.Puerto.InspectFrame());
        await s.Puerto.NextInspector();
        // Both articles match the filter. Ordered by artikelid descending that gives 1002, 1001;
        // skipping 1 and taking 1 leaves 1001.
        var query = ArticleQuery(filter: "contains(artikelcode,'-0') and artikelid gt 1000", order: "artikelid desc", skip: "1", take: "1");

        var reply = await s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", query, Demoart);
        var sql = (await NextItem(s.Puerto, i => i.Text.StartsWith("SQL "))).Text;

        // The two spaces come from how the builder joins its parts.
        Assert.Contains("select top 1  start at 2", sql);
        // Each custom field becomes a left outer join on VrApiGetContent for table ART, keyed by
        // ArtGid.
        Assert.Contains("left outer join VrApiGetContent('ART', 0, 0, 'VrArtKleur') with (VrRecordId integer, VrArtKleur varchar(40)) tabVr on VrRecordId = ArtGid", sql);
        // contains() becomes LIKE against a bound parameter on a generated column alias, and gt
        // becomes ">". Carriage returns are removed so the pattern matches on any line ending.
        Assert.Matches(@"where artsoort = 2 \nand \n\(CL\d+ like :PN1 and ArtGid > 1000\)", sql.Replace("\r", ""));
        // artikelid is mapped back to its ColumnExpression, ArtGid, in the ORDER BY.
        Assert.EndsWith("order by ArtGid desc", sql.TrimEnd());
        Assert.Equal(new[] { 1001 }, reply.SerialResult["Data"].Select(r => (int)r["artikelid"]));
    }

    /// <summary>
    /// Detail levels run per parent row, taking the record id and the custom-field group and
    /// subgroup from that row.
    /// </summary>
    [Fact]
    public async Task Detail_levels_take_their_custom_fields_per_parent_row_from_the_parents_group_and_subgroup()
    {
        await using var s = await OpenAsync();
        // RecordIdLag1 fills :ArtGid from the parent level's row, not from the detail's own query.
        static ProxyStoredProcParam FromParent() => new() { Name = "ArtGid", SADbTypeAsText = "Integer", Source = ParameterSource.RecordIdLag1 };
        var query = new CallStoredProcedureCommand
        {
            Request = RequestType.StandardRequest,
            SQLQueryFromClause = "tabArtikel",
            SQLQueryWhereClause = " where artsoort = 2",
            Columns =
            {
                new() { ApiFieldName = "artikelid", ColumnExpression = "ArtGid", ColumnName = "ArtGid" },
                new() { ApiFieldName = "code", ColumnExpression = "ArtCode", Publish = false },
                new() { ApiFieldName = "groep", ColumnExpression = "0", ColumnName = "VrG" },
                new() { ApiFieldName = "subgroep", ColumnExpression = "1", ColumnName = "VrS" },
            },
            // Sorted on a column that is not published.
            OrderBy = { new OrderByDescriptor { ApiFieldName = "code", Number = 1, Direction = OrderByClauseDirection.Asc } },
            Details =
            {
                new NestedCallGroup
                {
                    // The VrijeRubrieken settings make the detail rows carry a "vr" object with
                    // the custom fields of the given group and subgroup; the test expects it to
                    // hold Maat.
                    Name = "kleur",
                    SQLQueryFromClause = "tabArtikel", SQLQueryWhereClause = " where ArtGid = :ArtGid",
                    Parameters = { FromParent() },
                    Columns = { new() { ApiFieldName = "id", ColumnExpression = "ArtGid", ColumnName = "ArtGid" }, new() { ApiFieldName = "Kleur", VrijeRubriek = true } },
                    CustomFields = new CustomFieldsDescriptor { TableId = "ART", RecordId = "ArtGid" },
                    VrijeRubriekenApiName = "vr", VrijeRubriekenTableId = "ART", VrijeRubriekenRecordId = "ArtGid",
                    VrijeRubriekenGroupId = "VrG", VrijeRubriekenGroupIdSource = VrijeRubriekGroupSource.RecordIdLag1,
                    VrijeRubriekenSubGroupId = "VrS", VrijeRubriekenSubGroupIdSource = VrijeRubriekGroupSource.RecordIdLag1,
                },
                new NestedCallGroup
                {
                    Name = "prijs", ScaleSingle = true, ApiGeneration = 5,
                    SQLQueryFromClause = "tabPrijsAfspraak", SQLQueryWhereClause = " where PraArtGid = :ArtGid",
                    Parameters = { FromParent() },
                    Columns = { new() { ApiFieldName = "soort", ColumnExpression = "PraCombisoort" } },
                },
            },
        };

        var reply = await s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", query, Demoart);

        Assert.True(reply.ExecutedSuccessfully, reply.Melding);
        var rows = reply.SerialResult["Data"];
        Assert.Equal(new[] { 1002, 1001 }, rows.Select(r => (int)r["artikelid"]));
        Assert.Equal(new[] { "S", "XL" }, rows.Select(r => (string)r["kleur"][0]["vr"]["Maat"]));
        Assert.Equal(new[] { "Blauw", "Rood" }, rows.Select(r => (string)r["kleur"][0]["Kleur"]));
        // For the first row the object is empty, "{}", rather than null or missing.
        Assert.Equal("{}", rows[0]["prijs"].ToString());
        Assert.Equal(0, (int)rows[1]["prijs"]["soort"]);
    }

    /// <summary>
    /// Checks three refusals: a blocked administration, missing rights, and a user with no access.
    /// </summary>
    [Fact]
    public async Task Missing_rights_a_user_without_access_and_a_blocked_administration_are_refused()
    {
        await using var s = await OpenAsync();
        var call = new CallStoredProcedureCommand { Name = "VoorbeeldArtikelen", Parameters = { Param("pArtSoort", "2") } };
        // Deleting first lets the insert succeed even if an earlier run left row 99 behind; the
        // last column, 1, marks the administration as blocked.
        await DatabaseFrameTests.ScalarAsync("QSysteem", "delete from qtabAdmin where qAdmGid = 99; insert into qtabAdmin values (99, 'TestGeblokkeerd', 'Geblokkeerd voor de test', 1)");
        CallStoredProcedureReply blocked;
        try
        {
            // The finally block removes the row whether or not this call throws.
            blocked = await s.Channel.Invoke<CallStoredProcedureReply>("CallStoredProcedure", call, new CallDatabaseContext { DatabaseName = "TestGeblokkeerd", Garrera5User = "Beheerder" });
        }
        finally
        {
            await DatabaseFrameTests.ScalarAsync("QSysteem", "delete from qtabAdmin where qAdmGid = 99");
        }

        // The Garrera5 user TestUser is expected to lack these rights; the reply reports ErrorCode
        // 1 instead of throwing.
        call.RequiredRights = "ART_LEZEN,FACTUUR_MAKEN";
        var noRights = await s.Channel.Invoke<CallStoredProcedureReply>("CallStoredProcedure", call, Demoart);
        // The Garrera5 user Gast has no access to Demoart, so the reply carries the blockage code
        // and no result.
        var noAccess = await s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", ArticleQuery(), new CallDatabaseContext { DatabaseName = "Demoart", Garrera5User = "Gast" });

        Assert.Equal(1, blocked.AccessBlockageCode);
        Assert.Null(blocked.SerialResult);
        Assert.Equal((false, 1, "Onvoldoende rechten"), (noRights.ExecutedSuccessfully, noRights.ErrorCode, noRights.Melding));
        Assert.Equal(AdminBlockade.UserHasNoAccess, noAccess.AccessBlockageCode);
        Assert.Null(noAccess.SerialResult);
    }

    /// <summary>
    /// Filter and sort problems are thrown as remote exceptions, unlike procedure errors, which
    /// come back in the reply.
    /// </summary>
    [Fact]
    public async Task A_filter_that_does_not_parse_or_an_unknown_field_is_answered_with_an_error()
    {
        await using var s = await OpenAsync();

        var badFilter = await Assert.ThrowsAsync<RemoteInvocationException>(() => s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", ArticleQuery(filter: "artikelcode eq"), Demoart));
        var unknownField = await Assert.ThrowsAsync<RemoteInvocationException>(() => s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", ArticleQuery(filter: "prijs gt 5"), Demoart));
        var unknownSort = await Assert.ThrowsAsync<RemoteInvocationException>(() => s.Channel.Invoke<CallStoredProcedureReply>("ExecuteQuery", ArticleQuery(order: "prijs desc"), Demoart));

        Assert.StartsWith("Filter error", badFilter.Message);
        // The unknown field names are listed, each followed by a space, which is why the message
        // ends in one.
        Assert.Equal("Filter error Unknown field(s) in filter: prijs ", unknownField.Message);
        Assert.StartsWith("Sorting error", unknownSort.Message);
    }

    /// <summary>
    /// A procedure that raises an error answers with that error's text in Melding; an unknown
    /// procedure answers with a message naming it.
    /// </summary>
    [Fact]
    public async Task A_procedure_that_raises_an_error_or_does_not_exist_is_answered_with_its_message()
    {
        await using var s = await OpenAsync();

        var raised = await s.Channel.Invoke<CallStoredProcedureReply>("CallStoredProcedure", new CallStoredProcedureCommand { Name = "VoorbeeldFout", Parameters = { Param("pCode", "7") } }, Demoart);
        var unknown = await s.Channel.Invoke<CallStoredProcedureReply>("CallStoredProcedure", new CallStoredProcedureCommand { Name = "BestaatNiet" }, Demoart);

        Assert.Equal((false, "Voorbeeldfout met code 7"), (raised.ExecutedSuccessfully, raised.Melding));
        Assert.False(unknown.ExecutedSuccessfully);
        Assert.Contains("BestaatNiet", unknown.Melding);
    }

    /// <summary>
    /// Checks that after Puerto stops pinging, the Connector waits more than 170 s, then reconnects
    /// with the same channel id, and that closing the channels ends the new one and brings no
    /// further reconnect.
    /// </summary>
    [Fact]
    public async Task A_channel_whose_pings_stop_reconnects_under_the_same_id_and_closing_ends_it()
    {
        await using var s = await OpenAsync();
        // Only Puerto's pings stop; the Connector keeps pinging, as the assertion on
        // PingsFromConnector shows.
        s.Channel.StopPinging = true;
        var silence = System.Diagnostics.Stopwatch.StartNew();

        // The limit passed here must outlast the more than 170 s of silence the next line
        // requires.
        var second = await s.Puerto.NextDataChannel(200);
        Assert.True(silence.Elapsed > TimeSpan.FromSeconds(170), $"given up after {silence.Elapsed}");
        await s.Bocas.AskAsync<AnswerForCloseDataChannels>(new AskForCloseDataChannels());

        Assert.True(s.Channel.PingsFromConnector > 0);
        // Every data channel Puerto saw carried the same id.
        Assert.Single(s.Puerto.DataChannelIds.Distinct());
        await second.Rpc.Completion.ContinueWith(_ => { }).WaitAsync(TimeSpan.FromSeconds(10));
        // After the close, no further data channel arrives within the short limit.
        await Assert.ThrowsAsync<TimeoutException>(() => s.Puerto.NextDataChannel(3));
    }

    [Fact]
    public async Task A_data_channel_and_an_inspector_whose_token_Puerto_refuses_are_not_retried()
    {
        // One Puerto serves both Connectors and records every connection attempt by path.
        await using var puerto = await PuertoPeer.StartAsync();
        // One Connector each: a refused token also ends the conversation that asked.
        await using var forData = await BocasPeer.StartAsync("GarreraInstallDirectory=" + Work + "/", "GarreraDatabasePath=" + Work);
        await using var forInspector = await BocasPeer.StartAsync("GarreraInstallDirectory=" + Work + "/", "GarreraDatabasePath=" + Work);

        // Send is used instead of AskAsync, so the test does not wait for an answer to the frame.
        await (await forData.Bocas).Send(nameof(AskForOpenDataChannel), puerto.OpenFrame("wrong-token"));
        await (await forInspector.Bocas).Send(nameof(AskForAgentInspection), puerto.InspectFrame("wrong-token"));
        // Retries would come after 0.2 s (data channel) and 4 s (inspector).
        await Task.Delay(TimeSpan.FromSeconds(6));

        // Each path is attempted exactly once; any retry would add a second entry.
        Assert.Equal(new[] { "/inspector", "/puerto" }, puerto.Attempts.Order());
    }

    /// <summary>
    /// Checks that losing the Bocas conversation ends the open data channel within 10 seconds.
    /// </summary>
    [Fact]
    public async Task A_dropped_Bocas_conversation_closes_the_data_channels_before_it_is_retried()
    {
        await using var s = await OpenAsync();

        s.Bocas.DropConversation();

        // The channel's RPC completion is awaited whatever its outcome; only its ending matters.
        await s.Channel.Rpc.Completion.ContinueWith(_ => { }).WaitAsync(TimeSpan.FromSeconds(10));
    }
}
