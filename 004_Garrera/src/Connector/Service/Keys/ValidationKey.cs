/*
 * Holds an RSA public key parsed from its XML form; PublicKey stays null until LoadPublicKey runs,
 * and each call replaces the key.
 */
using System.Security.Cryptography;

namespace Garrera.Connector.Service.Keys
{
    class ValidationKey
    {

        private RSA _publicKey;
        public RSA PublicKey => _publicKey;

        public void LoadPublicKey(string rsaKeyInXml)
        {
            _publicKey = RSA.Create();
            _publicKey.FromXmlString(rsaKeyInXml);
        }
    }
}
