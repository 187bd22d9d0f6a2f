using System.Security.Cryptography;
using System.Text;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Xunit;
using static Garrera.Gateway.CloudContracts.SocketFrames;

namespace Garrera.Connector.Tests;

/// <summary>
/// The Connector as Bocas opens it: a data channel to a Puerto peer, the RPC jobs through it, and the
/// inspector channel.
/// </summary>
public class DataChannelTests
{
    private static readonly string Work = Directory.CreateTempSubdirectory("garrera-dc").FullName;

    /// <summary>Bocas and Puerto peers, the Connector's access set, and one open data channel.</summary>
    private sealed class Setup : IAsyncDisposable
    {
        public BocasPeer Bocas;
        public PuertoPeer Puerto;
        public PuertoPeer.Connection Channel;

        public async ValueTask DisposeAsync()
        {
            await Bocas.DisposeAsync();
            await Puerto.DisposeAsync();
        }
    }

    private static async Task<Setup> OpenAsync(params string[] settings)
    {
        var setup = new Setup { Puerto = await PuertoPeer.StartAsync() };
        setup.Bocas = await BocasPeer.StartAsync(settings
            .Append("GarreraInstallDirectory=" + Work + "/")
            .Append("GarreraDatabasePath=" + Work)
            .ToArray());
        await setup.Bocas.AskAsync<AnswerSetAccess>(new SetAccess
        {
            SysteemDba = "sysdba", SysteemDbaPwd = Encrypt("SysDba1"),
            SysteemUser = "sysuser", SysteemUserPwd = Encrypt("SysUser1"),
            AdminDba = "admdba", AdminDbaPwd = Encrypt("AdmDba1"),
            AdminUser = "admuser", AdminUserPwd = Encrypt("AdmUser1"),
            AdminWebServiceUser = "admws", AdminWebServiceUserPwd = Encrypt("AdmWs1"),
            AuthenticationString = Encrypt("auth"),
        });
        await setup.Bocas.AskAsync<AnswerForOpenDataChannel>(setup.Puerto.OpenFrame());
        setup.Channel = await setup.Puerto.NextDataChannel();
        return setup;
    }

    /// <summary>What Bocas does to the credentials in SetAccess: AES-CBC of the UTF-16 text, as Base64.</summary>
    private static string Encrypt(string text)
    {
        using var aes = Aes.Create();
        var salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.ASCII.GetBytes("ENCRYPTION_KEY_PLACEHOLDER"), salt, salt.Length, HashAlgorithmName.SHA1, 32);
        var iv = new byte[] { 173, 169, 158, 93, 87, 131, 151, 140, 91, 121, 124, 100, 5, 232, 169, 98 };
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.Unicode.GetBytes(text), iv, PaddingMode.PKCS7));
    }

    [Fact]
    public async Task PingConnector_answers_the_connectors_identity_and_the_hello_named_its_ping()
    {
        await using var s = await OpenAsync();

        var reply = await s.Channel.Invoke<PingReply>("PingConnector", new PingCommand());

        Assert.True(reply.IsOnline);
        Assert.Equal(Environment.MachineName, reply.ProxyServerName);
        Assert.Contains(s.Puerto.Calls, c => c.StartsWith("SayHello") && c.Contains("pingPong2"));
    }
}
