/*
 * Decrypts byte arrays with Rijndael in CBC mode. It uses a key derived by Rfc2898DeriveBytes from
 * a built-in key and salt, plus a fixed initialization vector. Both public methods build a fresh
 * cipher through ConfigureRijndael, run the data through Transformer and read the plaintext as
 * UTF-16 characters. Decrypt returns them as a string and DecryptToSecureString as a read-only
 * SecureString. The input must have been encrypted with the same key bytes, salt, IV and UTF-16
 * text, or decryption fails or yields other text.
 */
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Garrera.Proxy.Service.Repos.Security
{
    internal static class CryptoServiceGarrera
    {
        #region Constants
        /// <summary>
        /// Encryption key byte array.
        /// </summary>
        private static readonly byte[] _encryptionkey = Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER");

        /// <summary>
        /// Salt array.
        /// </summary>
        private static readonly byte[] _salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");

        /// <summary>
        /// Initialization vector.
        /// </summary>
        private static readonly byte[] _iv = new byte[] { 173, 169, 158, 93, 87, 131, 151, 140, 91, 121, 124, 100, 5, 232, 169, 98 };
        #endregion

        /// <summary>
        /// The plaintext bytes are read as UTF-16 little-endian (Encoding.Unicode), two bytes per
        /// character.
        /// </summary>
        public static string Decrypt(byte[] data)
        {
            using (var rijndael = ConfigureRijndael())
            {
                ICryptoTransform decryptor = rijndael.CreateDecryptor();
                var res = Transformer(data, decryptor);
                return Encoding.Unicode.GetString(res);
            }
        }

        /// <summary>
        /// The decryption is the same as in Decrypt, but the characters are appended to a
        /// SecureString instead of forming a string.
        /// </summary>
        public static SecureString DecryptToSecureString(byte[] encryptedData)
        {
            using (var rijndael = ConfigureRijndael())
            {
                ICryptoTransform decryptor = rijndael.CreateDecryptor();
                return ByteArrayToSecureString(Transformer(encryptedData, decryptor));
            }
        }

        #region Auxilliary Stuff
        /// <summary>
        /// A new cipher is created on each call, and the caller disposes it. The iteration count
        /// passed to the key derivation is the salt's byte length. KeySize is in bits, so shifting
        /// right by 3 gives bytes: the default 256-bit Rijndael key takes 32 derived bytes. The IV
        /// array has 16 entries, matching the default 128-bit block.
        /// </summary>
        private static Rijndael ConfigureRijndael()
        {
            var rijndael = Rijndael.Create();
            rijndael.Mode = CipherMode.CBC;
            var key = new Rfc2898DeriveBytes(_encryptionkey, _salt, _salt.Length);
            rijndael.IV = _iv;
            rijndael.Key = key.GetBytes(rijndael.KeySize >> 3);
            return rijndael;
        }

        /// <summary>
        /// Pulls the whole input through the crypto stream in 1024-byte chunks until Read returns
        /// 0, so input of any length is handled. Padding is checked when the last block is read, so
        /// a wrong key or truncated data throws CryptographicException inside this loop.
        /// </summary>
        private static byte[] Transformer(byte[] input, ICryptoTransform operation)
        {
            using (var memstream = new MemoryStream(input))
            using (var cryptostream = new CryptoStream(memstream, operation, CryptoStreamMode.Read))
            {
                using (var result = new MemoryStream())
                {
                    var transferbuffer = new byte[1024];
                    while (true)
                    {
                        int bytesread = cryptostream.Read(transferbuffer, 0, transferbuffer.Length);
                        if (bytesread == 0)
                        {
                            break;
                        }

                        result.Write(transferbuffer, 0, bytesread);
                    }

                    // Clear releases the crypto stream's internal buffers before the result is
                    // copied out.
                    cryptostream.Clear();
                    cryptostream.Close();
                    memstream.Close();
                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Each pair of bytes becomes one character, so an even byte count is expected.
        /// </summary>
        private static SecureString ByteArrayToSecureString(byte[] data)
        {
            var secureString = new SecureString();
            foreach (char chr in Encoding.Unicode.GetChars(data))
            {
                secureString.AppendChar(chr);
            }

            // Made read-only so that callers cannot append to or change the decrypted value.
            secureString.MakeReadOnly();

            return secureString;
        }
        #endregion
    }
}
