/*
 * Decrypts AES-CBC data with a key derived through PBKDF2 (Rfc2898DeriveBytes) from fixed key and
 * salt bytes, using a fixed IV, and decodes the plaintext as UTF-16. Each public call builds a
 * fresh Aes through ConfigureAes, creates a decryptor, and streams the bytes through Transformer.
 * Decrypt returns a plain string, while DecryptToSecureString copies the characters into a
 * read-only SecureString.
 */
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Garrera.Connector.Repos.Security
{
    internal static class CryptoServiceGarrera
    {
        static readonly byte[] _encryptionkey;
        static readonly byte[] _salt;
        static readonly byte[] _iv;

        /// <summary>
        /// Runs once before first use, so every call shares the same key, salt and IV bytes.
        /// </summary>
        static CryptoServiceGarrera()
        {
            _encryptionkey = Encoding.ASCII.GetBytes("ENCRYPTION_KEY_PLACEHOLDER");
            _salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
            _iv = new byte[] { 173, 169, 158, 93, 87, 131, 151, 140, 91, 121, 124, 100, 5, 232, 169, 98 };
        }

        public static string Decrypt(byte[] data)
        {
            string result;
            using (Aes aesRijndael = ConfigureAes())
            {
                ICryptoTransform decrypt = aesRijndael.CreateDecryptor();
                var output = Transformer(data, decrypt);
                // Encoding.Unicode reads two bytes per character, little-endian.
                result = Encoding.Unicode.GetString(output);
            }
            return result;
        }

        public static SecureString DecryptToSecureString(byte[] encryptedData)
        {
            using (Aes aesRijndael = ConfigureAes())
            {
               
                ICryptoTransform decrypt = aesRijndael.CreateDecryptor();
                // The result is fully computed before the using block disposes the Aes instance.
                return ByteArrayToSecureString(Transformer(encryptedData, decrypt));
            }
        }

        static Aes ConfigureAes()
        {
            Aes aesRijndael = Aes.Create("AesManaged");
            aesRijndael.Mode = CipherMode.CBC;
            // The third argument is the iteration count, so the number of salt bytes also sets how
            // many PBKDF2 iterations run.
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(_encryptionkey, _salt, _salt.Length);
            aesRijndael.IV = _iv;
            // KeySize is in bits, so the default 256 bits asks for 32 derived bytes.
            aesRijndael.Key = key.GetBytes(aesRijndael.KeySize / 8);
            return aesRijndael;
        }

        static byte[] Transformer(byte[] input, ICryptoTransform operation)
        {
            using (var inputStream = new MemoryStream(input))
            {
                using (var cryptoStream = new CryptoStream(inputStream, operation, CryptoStreamMode.Read))
                {
                    using (var results = new MemoryStream())
                    {
                        // Decrypted data is copied in 1024-byte chunks until Read returns 0; a
                        // wrong key or damaged data shows up as a CryptographicException when the
                        // padding is checked.
                        byte[] buffer = new byte[1024];
                        while (true)
                        {
                            int readBytes = cryptoStream.Read(buffer, 0, buffer.Length);
                            if (readBytes == 0)
                            {
                               break;
                            }
                            results.Write(buffer, 0, readBytes);                            
                        }
                        cryptoStream.Clear();
                        cryptoStream.Close();
                        inputStream.Close();
                        return results.ToArray();
                    }
                }
            }
        }

        static SecureString ByteArrayToSecureString(byte[] data)
        {
            var secureString = new SecureString();
            foreach (char character in Encoding.Unicode.GetChars(data))
            {
                secureString.AppendChar(character);
            }
            // After MakeReadOnly any attempt to change the string throws.
            secureString.MakeReadOnly();
            return secureString;
        }       

    }
}
