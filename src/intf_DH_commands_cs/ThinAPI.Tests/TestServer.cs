/*
 * Plays the server side of the exchange: it derives a SHA-256 key from the client's EccPublicBlob
 * and its own new key pair, and publishes Response for the client. Decrypt then undoes what the
 * client sends, which must be Base64 of the same 8-byte session id followed by AES-ECB ciphertext
 * under that key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Sellalor.ThinAPI.Tests
{
    // The server's side of a key exchange, made with the stubs/Cng stand-in.
    class TestServer
    {
        public readonly byte[] SessionId = new byte[8];
        public readonly string Response;  // Base64 of the session id and the server's public key blob
        private readonly byte[] key;

        public TestServer(string clientKey)
        {
            ECDiffieHellmanCng server = new ECDiffieHellmanCng();
            server.HashAlgorithm = CngAlgorithm.Sha256;
            new Random().NextBytes(SessionId);
            // clientKey must be plain Base64, so callers unescape the URL-safe PublicKey first.
            key = server.DeriveKeyMaterial(CngKey.Import(Convert.FromBase64String(clientKey), CngKeyBlobFormat.EccPublicBlob));
            Response = Convert.ToBase64String(SessionId.Concat(server.PublicKey.ToByteArray()).ToArray());
        }

        public string Decrypt(string encStr)
        {
            byte[] mixed = Convert.FromBase64String(encStr);
            Assert.Equal(SessionId, mixed.Take(8).ToArray());
            using (Aes aes = new AesCryptoServiceProvider())
            {
                aes.Key = key;
                aes.Mode = CipherMode.ECB;
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(mixed, 8, mixed.Length - 8));
            }
        }
    }
}
