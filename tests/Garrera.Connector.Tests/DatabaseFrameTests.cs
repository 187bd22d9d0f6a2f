/*
 * Integration tests that start a Connector conversation through BocasPeer, give it database
 * credentials with a SetAccess frame, send one frame of each kind, and check the answer and, where
 * a frame writes, the database itself. ConnectedAsync is the usual start, and Access builds the
 * credentials with each password passed through Encrypt so it matches CryptoServiceGarrera's key
 * material. ScalarAsync opens its own unpooled MySQL connection to read or restore rows beside the
 * Connector. Tests that change shared rows put them back in a finally block, and Scratch gives
 * each test its own table name.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Garrera.Connector.Repos;
using Garrera.Connector.Repos.Framework;
using Garrera.Connector.Repos.Security;
using Garrera.Gateway.CloudContracts.BocasCommands;
using Garrera.Gateway.CloudContracts.Exceptions;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;
using static Garrera.Gateway.CloudContracts.SocketFrames;

namespace Garrera.Connector.Tests;

/// <summary>
/// The database frames of the Bocas conversation against the stand-in ERP database (stubs/db/start-db.sh,
/// MariaDB on 127.0.0.1:3306). One class, so its tests run one after another.
/// </summary>
public class DatabaseFrameTests
{
    /// <summary>
    /// Code of the administration database that the administration frames use; ScalarAsync also
    /// compares against it to choose the admin DBA login over the system one.
    /// </summary>
    private const string Admin = "Demoart";

    /// <summary>Base64 of AES ciphertext of UTF-16 text, with the key, salt and IV of CryptoServiceGarrera.</summary>
    internal static string Encrypt(string text)
    {
        // Reads a private static byte array of CryptoServiceGarrera by reflection, so the
        // ciphertext uses the same key material as that class; if a field is renamed, GetField
        // returns null and the ! turns that into a NullReferenceException.
        static byte[] Field(string name) => (byte[])typeof(CryptoServiceGarrera)
            .GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        var salt = Field("_salt");
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.IV = Field("_iv");
        // The key comes from PBKDF2-SHA1 over the stored key bytes and salt, with the salt length
        // as the iteration count and KeySize / 8 bytes of output (32 for the default 256-bit AES
        // key).
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(Field("_encryptionkey"), salt, salt.Length, HashAlgorithmName.SHA1, aes.KeySize / 8);
        // Encoding.Unicode is UTF-16 little-endian, so "AdmDba1" becomes 14 bytes, which the
        // default PKCS7 padding rounds up to one 16-byte block.
        var plain = Encoding.Unicode.GetBytes(text);
        return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
    }

    /// <summary>
    /// One login per role. Only the admin DBA password can be overridden, which lets the
    /// wrong-password test send a bad one while every other role stays valid.
    /// </summary>
    private static SetAccess Access(string adminDbaPwd = "AdmDba1") => new()
    {
        SysteemDba = "sysdba", SysteemDbaPwd = Encrypt("SysDba1"),
        SysteemUser = "sysuser", SysteemUserPwd = Encrypt("SysUser1"),
        AdminDba = "admdba", AdminDbaPwd = Encrypt(adminDbaPwd),
        AdminUser = "admuser", AdminUserPwd = Encrypt("AdmUser1"),
        AdminWebServiceUser = "admws", AdminWebServiceUserPwd = Encrypt("AdmWs1"),
        ClearPoolTimeout = 600000,
        AuthenticationString = Encrypt("")
    };

    /// <summary>A Connector conversation pointed at the stand-in database, with the credentials set.</summary>
    private static async Task<BocasPeer> ConnectedAsync()
    {
        var peer = await BocasPeer.StartAsync("GarreraDatabaseServerName=127.0.0.1");
        // The SetAccess answer is awaited, so the credentials are in place before the test sends
        // any database frame.
        await peer.AskAsync<AnswerSetAccess>(Access());
        return peer;
    }

    /// <summary>
    /// Reaches into the Connector host's service container for its OperationalContext, so a test
    /// can build repositories directly instead of going through a frame.
    /// </summary>
    private static IRepositoryFactory Repositories(BocasPeer peer) =>
        peer.ConnectorHost.Services.GetRequiredService<OperationalContext>().RepositoryFactory;

    private static IProxyMonitor Monitor(BocasPeer peer) =>
        peer.ConnectorHost.Services.GetRequiredService<OperationalContext>().Monitor;

    /// <summary>Checks the database beside the Connector, as the role's own login.</summary>
    internal static async Task<object> ScalarAsync(string database, string sql, params (string, object)[] values)
    {
        // Picks the DBA login that fits the database: admdba for Demoart and sysdba for any other,
        // using the same plain passwords that Access encrypts.
        var (user, pwd) = database == Admin ? ("admdba", "AdmDba1") : ("sysdba", "SysDba1");
        // Pooling=false gives every check a fresh connection that closes on dispose, so no check
        // leaves an idle connection behind in a pool.
        await using var connection = new MySqlConnection($"Server=127.0.0.1;Database={database};User ID={user};Password={pwd};SslMode=None;Pooling=false");
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        // Values bind by name to placeholders such as @k. Table names in the DDL statements are
        // interpolated instead, because identifiers cannot be parameters.
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        // Returns the first column of the first row; callers ignore the result of statements that
        // have no result set, such as DELETE or DROP.
        return await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Appends the first 12 hex digits of a new GUID, for example "tabTestRollback" +
    /// "3f2a9c01b7d4", so every run gets a table of its own.
    /// </summary>
    private static string Scratch(string what) => what + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Builds a stored procedure call on Demoart that asks for result sets; every parameter value
    /// is given as a string.
    /// </summary>
    private static CallStoredProcedure Call(string name, params (string Name, string Value)[] parameters) => new()
    {
        Databasenaam = Admin,
        Name = name,
        ResultsetType = ResultType.Set,
        Parameters = parameters.Select(p => new CallStoredProcedure.SpParam { Name = p.Name, Value = p.Value }).ToList()
    };

    // ---- one test per frame -------------------------------------------------------------------------

    [Fact]
    public async Task AskForGarreraInfo_reads_Garrera_Info_of_QSysteem()
    {
        await using var peer = await ConnectedAsync();

        // The frame carries its own user and encrypted access code instead of relying on the
        // logins sent by SetAccess.
        var answer = await peer.AskAsync<AnswerForGarreraInfo>(new AskForGarreraInfo { UserId = "garinfo", AccessCode = Encrypt("GarInfo1") });

        Assert.Equal("QSysteem", answer.Info["Database"]);
        Assert.Equal("5.12.0.100", answer.Info["DbBuildNr"]);
        Assert.NotNull(answer.SQLAnywhereDllVersion);
    }

    [Fact]
    public async Task AskForGarreraInfoAdmin_fills_the_build_numbers_from_the_administration()
    {
        await using var peer = await ConnectedAsync();

        // admuser may only use Demoart, so the answer comes from that database.
        var answer = await peer.AskAsync<AnswerForGarreraInfoAdmin>(new AskForGarreraInfoAdmin
        {
            Admin = new AdminDescriptor { Code = Admin }, UserId = "admuser", AccessCode = Encrypt("AdmUser1")
        });

        Assert.True(answer.Admin.GarreraInfoCallSucceeded);
        Assert.Equal("5.12.0.100", answer.Admin.DbBuildNr);
        Assert.Equal("5.12.0.100", answer.Admin.GarreraMainBuildNr);
    }

    [Fact]
    public async Task AskForGarreraUid_reads_the_stored_uid_or_creates_and_stores_one()
    {
        await using var peer = await ConnectedAsync();
        const string sql = "SELECT qContents FROM qtabRegistry WHERE qRegKey = @k";
        // Remembers the stored uid so the finally block can restore it; the cast leaves stored
        // null if the row is absent.
        var stored = (string)await ScalarAsync("QSysteem", sql, ("@k", "GARRERA_PROXY_UID"));
        try
        {
            var read = await peer.AskAsync<AnswerForGarreraUid>(new AskForGarreraUid());
            Assert.Equal(Guid.Parse(stored), read.UidGarreraInstallatie);

            // Deleting the row makes the next ask create a new uid. Asking twice afterwards shows
            // the new value is stored and reused, not generated again.
            await ScalarAsync("QSysteem", "DELETE FROM qtabRegistry WHERE qRegKey = @k", ("@k", "GARRERA_PROXY_UID"));
            var created = await peer.AskAsync<AnswerForGarreraUid>(new AskForGarreraUid());
            var again = await peer.AskAsync<AnswerForGarreraUid>(new AskForGarreraUid());

            Assert.NotEqual(Guid.Empty, created.UidGarreraInstallatie);
            Assert.NotEqual(Guid.Parse(stored), created.UidGarreraInstallatie);
            Assert.Equal(created.UidGarreraInstallatie, again.UidGarreraInstallatie);
            Assert.Equal(created.UidGarreraInstallatie.ToString(), (string)await ScalarAsync("QSysteem", sql, ("@k", "GARRERA_PROXY_UID")));
        }
        finally
        {
            // The LIKE pattern clears every key with the GARRERA_PROXY prefix. The remembered uid
            // is then inserted again.
            await ScalarAsync("QSysteem", "DELETE FROM qtabRegistry WHERE qRegKey LIKE 'GARRERA_PROXY%'");
            // The positional INSERT relies on qtabRegistry having three columns, with the key
            // first and the contents last.
            await ScalarAsync("QSysteem", "INSERT INTO qtabRegistry VALUES (@k, 0, @v)", ("@k", "GARRERA_PROXY_UID"), ("@v", stored));
        }
    }

    [Fact]
    public async Task AskForAdmins_lists_the_administrations_of_QSysteem()
    {
        await using var peer = await ConnectedAsync();

        var answer = await peer.AskAsync<AnswerForAdmins>(new AskForAdmins());

        // This fails if Demoart is listed twice or not at all, while other administrations may
        // also be present.
        var admin = Assert.Single(answer.Administraties, a => a.Code == Admin);
        Assert.Equal("Demo administratie artikelen", admin.Omschrijving);
        Assert.Equal(1, admin.Gid);
    }

    [Fact]
    public async Task AskForLicentie_is_answered_not_available_since_the_licence_procedure_refuses()
    {
        await using var peer = await ConnectedAsync();

        // The licence procedure refuses, so the test pins how that refusal is reported: Success
        // false, the GarreraMainMessedUp reason and no bytes.
        var answer = await peer.AskAsync<AnswerForLicentie>(new AskForLicentie { Vector = "challenge", UserId = "garinfo", AccessCode = Encrypt("GarInfo1") });

        Assert.False(answer.Success);
        Assert.Equal(GarreraLicenseNotRetrievedReasons.GarreraMainMessedUp, answer.ReasonFailed);
        Assert.Null(answer.LicBytes);
    }

    [Fact]
    public async Task AskToPutLicentie_stores_the_licence_bytes_in_qtabLicentie()
    {
        await using var peer = await ConnectedAsync();
        const string sql = "SELECT qLcData FROM qtabLicentie WHERE qLcGid = 1";
        // Saves the current licence bytes of row 1 so the finally block can write them back.
        var before = await ScalarAsync("QSysteem", sql);
        try
        {
            // The value 250 is above 127, so the round trip also shows a high byte is stored
            // unchanged.
            await peer.AskAsync<AnswerForToPutLicentie>(new AskToPutLicentie { LicBytes = new byte[] { 1, 2, 3, 250 } });

            Assert.Equal(new byte[] { 1, 2, 3, 250 }, await ScalarAsync("QSysteem", sql));
        }
        finally
        {
            await ScalarAsync("QSysteem", "UPDATE qtabLicentie SET qLcData = @d WHERE qLcGid = 1", ("@d", before));
        }
    }

    [Fact]
    public async Task AskForClearAllConnectionPools_closes_the_idle_pooled_connections()
    {
        await using var peer = await ConnectedAsync();
        int ConnectionId()
        {
            // Each call builds and disposes its own repository, so its connection returns to the
            // pool in between. Two calls in a row therefore report the same connection_id.
            using var repo = Repositories(peer).BuildStoredProcCaller(Admin, Monitor(peer), Impersonate.AsUser);
            return repo.ExecuteSql("select connection_id()");
        }
        var first = ConnectionId();
        Assert.Equal(first, ConnectionId());

        // Clearing the pools closes the idle connection, so the next call has to open a new one
        // with a different id.
        await peer.AskAsync<AnswerForClearAllConnectionPools>(new AskForClearAllConnectionPools());

        Assert.NotEqual(first, ConnectionId());
    }

    [Fact]
    public async Task RunScript_runs_the_script_on_the_administration_as_dba()
    {
        await using var peer = await ConnectedAsync();
        var table = Scratch("tabTestRunScript");
        try
        {
            // Runs DDL through the frame. Counting the new table from outside then returns 0 as a
            // long, which proves the table exists.
            var answer = await peer.AskAsync<ScriptRunned>(new RunScript
            {
                Databasenaam = Admin, Name = "create", Script = $"create table {table} (Nr integer not null)"
            });

            Assert.True(answer.Succes, answer.ExceptionMessage);
            Assert.Equal(0L, await ScalarAsync(Admin, $"SELECT COUNT(*) FROM {table}"));
        }
        finally
        {
            await ScalarAsync(Admin, $"DROP TABLE IF EXISTS {table}");
        }
    }

    [Fact]
    public async Task RunScripts_commits_all_scripts_together()
    {
        await using var peer = await ConnectedAsync();
        var table = Scratch("tabTestRunScripts");
        // The table is created beside the Connector, so the frame's scripts only have to insert.
        await ScalarAsync(Admin, $"CREATE TABLE {table} (Nr INT NOT NULL)");
        try
        {
            var answer = await peer.AskAsync<ScriptsRunned>(new RunScripts
            {
                Databasenaam = Admin, SetsName = "twee",
                ScriptsToRun = new List<NamedScript>
                {
                    new() { FullResourceName = "een", Body = $"insert into {table} values (1)" },
                    new() { FullResourceName = "twee", Body = $"insert into {table} values (2)" }
                }
            });

            Assert.True(answer.Success);
            Assert.All(answer.Scripts, s => Assert.IsType<NamedScriptSuccessResult>(s));
            // SUM over an INT column comes back as DECIMAL, hence the conversion. A total of 1 + 2
            // = 3 shows both inserts committed.
            Assert.Equal(3m, Convert.ToDecimal(await ScalarAsync(Admin, $"SELECT SUM(Nr) FROM {table}")));
        }
        finally
        {
            await ScalarAsync(Admin, $"DROP TABLE IF EXISTS {table}");
        }
    }

    [Fact]
    public async Task CallStoredProcedure_answers_every_result_set_as_json()
    {
        await using var peer = await ConnectedAsync();

        // pArtSoort 2 returns rows. pArtSoort 9 matches none, and that call is answered with a
        // __HEAD whose result is OkNoData.
        var answer = await peer.AskAsync<ResponseFromStoredProcedure>(Call("VoorbeeldArtikelen", ("pArtSoort", "2")));
        var none = await peer.AskAsync<ResponseFromStoredProcedure>(Call("VoorbeeldArtikelen", ("pArtSoort", "9")));

        Assert.True(answer.Succes, answer.ExceptionMessage);
        var json = JObject.Parse(answer.SerialResult);
        // Each result set appears as a named JSON array, and its rows keep the order the procedure
        // returned them in.
        Assert.Equal(new[] { "FIETS-01", "BEL-02" }, json["Artikelen"]!.Select(r => (string)r["ArtCode"]));
        Assert.Equal(3, json["EanCodes"]!.Count());
        Assert.True(none.Succes, none.ExceptionMessage);
        Assert.Equal("OkNoData", (string)JObject.Parse(none.SerialResult)["__HEAD"]!["result"]);
    }

    // ---- the rules they rest on ---------------------------------------------------------------------

    [Fact]
    public async Task A_wrong_password_becomes_the_invalid_login_answer()
    {
        // Starts without ConnectedAsync, so the SetAccess frame can carry a wrong admin DBA
        // password.
        await using var peer = await BocasPeer.StartAsync("GarreraDatabaseServerName=127.0.0.1");
        await peer.AskAsync<AnswerSetAccess>(Access(adminDbaPwd: "fout"));

        var answer = await peer.AskAsync<ScriptsRunned>(new RunScripts
        {
            Databasenaam = Admin, SetsName = "niet", ScriptsToRun = new List<NamedScript> { new() { Body = "select 1" } }
        });

        Assert.False(answer.Success);
        Assert.False(answer.FailedDueScriptErrors);
        // A failed login shows as Info text containing the SetsName. FailedDueScriptErrors stays
        // false, which tells it apart from a script error.
        Assert.Equal("Updaten mislukt niet, kan geen verbinding met database maken", answer.Info);
    }

    [Fact]
    public async Task A_script_batch_with_one_failing_script_rolls_back_the_others()
    {
        await using var peer = await ConnectedAsync();
        var table = Scratch("tabTestRollback");
        await ScalarAsync(Admin, $"CREATE TABLE {table} (Nr INT NOT NULL)");
        try
        {
            var answer = await peer.AskAsync<ScriptsRunned>(new RunScripts
            {
                Databasenaam = Admin, SetsName = "half",
                ScriptsToRun = new List<NamedScript>
                {
                    new() { FullResourceName = "goed", Body = $"insert into {table} values (1)" },
                    new() { FullResourceName = "fout", Body = $"insert into {table} valuez (2)" }
                }
            });

            Assert.False(answer.Success);
            Assert.True(answer.FailedDueScriptErrors);
            Assert.IsType<NamedScriptSuccessResult>(answer.Scripts[0]);
            Assert.IsType<NamedScriptFailedResult>(answer.Scripts[1]);
            // A count of 0 shows the first insert was rolled back with the batch, even though its
            // own result reads as a success.
            Assert.Equal(0L, await ScalarAsync(Admin, $"SELECT COUNT(*) FROM {table}"));
        }
        finally
        {
            await ScalarAsync(Admin, $"DROP TABLE IF EXISTS {table}");
        }
    }

    [Fact]
    public async Task A_numeric_parameter_beyond_its_precision_is_refused()
    {
        await using var peer = await ConnectedAsync();

        // pPrijs is NUMERIC(9,2): 1.25 fits, 1.255 would be rounded and 12345678.9 has too many digits.
        var fits = await peer.AskAsync<ResponseFromStoredProcedure>(Call("VoorbeeldParameters", ("pPrijs", "1.25")));
        var rounded = await peer.AskAsync<ResponseFromStoredProcedure>(Call("VoorbeeldParameters", ("pPrijs", "1.255")));
        var tooLong = await peer.AskAsync<ResponseFromStoredProcedure>(Call("VoorbeeldParameters", ("pPrijs", "12345678.9")));

        Assert.True(fits.Succes, fits.ExceptionMessage);
        // Each refusal comes back in ExceptionMessage, naming the parameter and the value exactly
        // as it was sent.
        Assert.Contains("Wrong value type for parameter pPrijs '1.255'", rounded.ExceptionMessage);
        Assert.Contains("Wrong value type for parameter pPrijs '12345678.9'", tooLong.ExceptionMessage);
    }

    [Fact]
    public void A_date_and_time_is_read_the_same_whatever_the_culture_of_the_machine()
    {
        // The culture is restored in finally, so the change does not carry over to code run after
        // this test.
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("nl-NL");
            // Under nl-NL a culture-bound parse would read 03/07 as 3 July. The expected 7 March
            // shows the helper reads the month first regardless of culture.
            Assert.True(DateTimeFormatHelper.IsValidDateTimeString("03/07/2024 10:00:00", out var value));
            Assert.Equal(new DateTime(2024, 3, 7, 10, 0, 0), value);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task A_procedure_that_raises_an_error_puts_it_in_the_reply()
    {
        await using var peer = await ConnectedAsync();

        // The procedure raises its own error, and the reply carries it instead of throwing.
        var answer = await peer.AskAsync<ResponseFromStoredProcedure>(Call("VoorbeeldFout", ("pCode", "7")));

        Assert.False(answer.Succes);
        Assert.Contains("Voorbeeldfout met code 7", answer.ExceptionMessage);
        // The native error number is the one the procedure raises, passed through unchanged.
        Assert.Equal(17100, answer.NativeError);
    }
}
