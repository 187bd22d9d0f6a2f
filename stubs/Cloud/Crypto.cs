// Stand-in for the Garrera cloud (Bocas, Puerto, inspector): the encryption Bocas applies to the
// credentials it sends in the SetAccess frame. It is the inverse of the Connector's
// Repos/Security/CryptoServiceGarrera.Decrypt: AES-CBC with PKCS7 padding, a 256-bit key derived
// with PBKDF2 (HMAC-SHA1, iterations = salt length) from the same passphrase and salt, the same
// fixed IV, and UTF-16 (little endian) plaintext. The result goes over the wire as Base64.
using System.Security.Cryptography;
using System.Text;

namespace Garrera.Cloud.StandIn;

internal static class GarreraCrypto
{
    // Must stay equal to the values in CryptoServiceGarrera.cs.
    private static readonly byte[] Passphrase = Encoding.ASCII.GetBytes("ENCRYPTION_KEY_PLACEHOLDER");
    private static readonly byte[] Salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
    private static readonly byte[] IV = { 173, 169, 158, 93, 87, 131, 151, 140, 91, 121, 124, 100, 5, 232, 169, 98 };

    private static Aes CreateAes()
    {
        var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(Passphrase, Salt, Salt.Length, HashAlgorithmName.SHA1, 32);
        return aes;
    }

    public static string EncryptToBase64(string plainText)
    {
        using var aes = CreateAes();
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.Unicode.GetBytes(plainText), IV, PaddingMode.PKCS7));
    }

    public static string DecryptFromBase64(string base64)
    {
        using var aes = CreateAes();
        return Encoding.Unicode.GetString(aes.DecryptCbc(Convert.FromBase64String(base64), IV, PaddingMode.PKCS7));
    }
}
