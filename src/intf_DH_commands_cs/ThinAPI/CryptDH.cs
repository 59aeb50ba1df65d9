using System;
using System.Net;
using System.Net.Security;
using System.Web;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;



namespace Sellalor.ThinAPI
{
    /// <summary>
    /// Client side of an elliptic-curve Diffie-Hellman exchange: one instance holds our key pair,
    /// and the static list keeps key pairs for up to 60 seconds so a later instance can use them.
    /// </summary>
    public class DHCypher
    {
        // Keep created crypt objects for conversion tasks in a list.
        public class CryptListItem
        {
            public ECDiffieHellmanCng DHCrypt;
            private DateTime creationTime;
            public bool hasExpired() {
                // An entry lives 60 seconds from creation; after that lookups remove it and return
                // null.
                return ((DateTime.Now - creationTime).TotalSeconds > 60);
            }
            public CryptListItem() { this.creationTime = DateTime.Now; }
        }
        private static Dictionary<string, CryptListItem> cryptList = new Dictionary<string, CryptListItem>();
        // The entry created for this public key; null when there is none or it has expired.
        public static CryptListItem getCryptListItem(string publicKey)
        {
            lock (cryptList)
            {
                CryptListItem LItem;
                // The lookup key is the URL-encoded Base64 PublicKey string, so callers must pass
                // it in exactly that encoded form.
                if (!cryptList.TryGetValue(publicKey, out LItem)) return null;
                if (!LItem.hasExpired()) return LItem;
                cryptList.Remove(publicKey);
                return null;
            }
        }
        public string EncStr;
        public string PublicKey;
        public int Rc;                  // return code when using EncryptString, Rc=0, no conversion was done.
        private string serverURL;       // the server's URL.
        private string remoteKey;       // Base64 encrypted key, received from the server.
        private string remotePin;       // Base64 encrypted Pin, when present.
        private ECDiffieHellmanCng DHCrypt;  // our encryption object
        private bool keyExchanged;

        // only certificates without policy errors are accepted.
        private bool MyServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /************************************************************************************
         * Now some functions to set up the encryption, which are needed to contact
         * the server after the key has been established.
         * ***********************************************************************************/
        protected ECDiffieHellmanCng initCypher()
        {
            DHCrypt = new ECDiffieHellmanCng();
            // Hashing the shared secret with SHA-256 always yields 32 bytes, which EncryptAES uses
            // as an AES-256 key.
            DHCrypt.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
            DHCrypt.HashAlgorithm = CngAlgorithm.Sha256;
            this.keyExchanged = false;
            this.remoteKey = "";
            this.remotePin = "";
            // URL-encoded because Base64 can contain '+', '/' and '=' and the key goes into a
            // query string; this encoded form is also the cryptList key.
            PublicKey = HttpUtility.UrlEncode(Convert.ToBase64String(DHCrypt.PublicKey.ToByteArray()));
            return DHCrypt;
        }
        public DHCypher()
        {
            // Create a Diffie Hellmann secret between server and us
            ServicePointManager.ServerCertificateValidationCallback = 
                new RemoteCertificateValidationCallback(MyServerCertificateValidationCallback);
            initCypher();
            CryptListItem LItem = new CryptListItem();
            LItem.DHCrypt = DHCrypt;
            lock (cryptList)
            {
                // drop expired entries, also those that were never looked up.
                foreach (string key in new List<string>(cryptList.Keys))
                    if (cryptList[key].hasExpired()) cryptList.Remove(key);
                // Creating a second object with the same public key replaces the earlier entry.
                cryptList[PublicKey] = LItem;
            }
        }
        // initialise a new conversion, following the constructior call.
        public void Init(string remoteServer)
        {
            this.serverURL = remoteServer;
            processExchange();
        }

        //*******************************
        // The 'communication constructors', When everything was processed, Rc=1. In case
        // there is a timing problem, Rc=0, EncStr empty. in LItem we need to have the
        // original cryptist entry, with the key in DHCrypt
        //*******************************
        public DHCypher(CryptListItem LItem, string response, string cmdLine)
        {
            // A null LItem means the key was unknown or had expired; the caller sees Rc=0.
            if (LItem == null)
            {
                EncStr = "";
                Rc = 0;
                return;
            }
            DHCrypt = LItem.DHCrypt;
            byte[] sessionID = new byte[8];
            byte[] xresponse = Convert.FromBase64String(response);
            // The response must hold at least 8 bytes: an 8-byte session id, then an
            // EccPublicBlob. A shorter response gives a negative array length and throws. For
            // example, a 72-byte blob arrives as 80 bytes.
            byte[] remotePublicKey = new byte[xresponse.Length - 8];
            Array.Copy(xresponse, 0, sessionID, 0, 8);
            Array.Copy(xresponse, 8, remotePublicKey, 0, xresponse.Length - 8);
            byte[] secretKey = DHCrypt.DeriveKeyMaterial(CngKey.Import(remotePublicKey, CngKeyBlobFormat.EccPublicBlob));
            EncStr = EncryptAES(cmdLine, secretKey, sessionID);
            Rc = 1;
        }
        public DHCypher(CryptListItem LItem, string response, string username, string password)
        {
            if (LItem == null)
            {
                EncStr = "";
                Rc = 0;
                return;
            }
            DHCrypt = LItem.DHCrypt;
            byte[] sessionID = new byte[8];
            byte[] xresponse = Convert.FromBase64String(response);
            byte[] remotePublicKey = new byte[xresponse.Length - 8];
            Array.Copy(xresponse, 0, sessionID, 0, 8);
            Array.Copy(xresponse, 8, remotePublicKey, 0, xresponse.Length - 8);
            byte[] secretKey = DHCrypt.DeriveKeyMaterial(CngKey.Import(remotePublicKey, CngKeyBlobFormat.EccPublicBlob));
            // Both values are URL-encoded, so '&' or '=' inside them cannot split the form fields.
            string cmdLine = String.Format("username={0}&password={1}", HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password));
            EncStr = EncryptAES(cmdLine, secretKey, sessionID);
            Rc = 1;
        }
        protected string EncryptAES(string message, byte[] key, byte[] sessionId)
        {
            byte[] encrypted = null;

            using (Aes aesAlg = new AesCryptoServiceProvider())
            {
                aesAlg.Key = key;
                aesAlg.Mode = CipherMode.ECB;
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] messageBytes = UTF8Encoding.UTF8.GetBytes(message);
                        csEncrypt.Write(messageBytes, 0, messageBytes.Length);
                        // Closing the stream writes the final padded block; reading the
                        // MemoryStream before this would lose it.
                        csEncrypt.Close();
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            byte[] mixed;
            // The result is the 8-byte session id followed by the ciphertext padded to 16 bytes.
            // For example, a 20-byte message gives 32 bytes of ciphertext, 40 bytes in total and
            // 56 Base64 characters.
            mixed = new byte[encrypted.Length + sessionId.Length];
            // put session id in front
            Array.Copy(sessionId, 0, mixed, 0, sessionId.Length);
            Array.Copy(encrypted, 0, mixed, sessionId.Length, encrypted.Length);

            return Convert.ToBase64String(mixed);
        }


        /**********************************************************************
         * Do the exchange of keys needed to work with the server
         * After completion, we have an encryptionkey and could work with the server.
         ***********************************************************************/
        protected void processExchange()
        {
            // Once a key has been received, further calls do not contact the server again.
            if (!keyExchanged)
            {
                string requestStr = this.serverURL + "/getdhkey?pubkey=" + PublicKey;
                // Create a fake session id, for logon session consistency, since we will not
                // be making a proper logon.
                string sessionID = Guid.NewGuid().ToString().Replace("{", "").Replace("}", "").Replace("-", "");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestStr);
                request.Method = "GET";
                request.CookieContainer = new CookieContainer();
                // The cookie is bound to the server URL, so it is only sent to that host.
                request.CookieContainer.Add(new Uri(this.serverURL), new Cookie("GWSID", sessionID));
                // And issue the request
                // Exchange public keys with the server, by doing a simple GET, with the public key in it.
                // And send our public key to the server.
                try
                {
                    WebResponse response = request.GetResponse();
                    try
                    {
                        using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();
                            var serializer = new JavaScriptSerializer();
                            var keyData = serializer.Deserialize<Dictionary<string, string>>(result);
                            // If "key" is missing this throws KeyNotFoundException. The catch
                            // below then empties both values, and keyExchanged stays false.
                            remoteKey = HttpUtility.UrlDecode(keyData["key"]);
                            if (keyData.ContainsKey("pin")) remotePin = HttpUtility.UrlDecode(keyData["pin"]);
                        }
                        this.keyExchanged = true;
                    }
                    finally
                    {
                        response.Close();
                    }
                }
                catch (Exception)
                {
                    // An empty remoteKey makes EncodeStr return an empty EncStr.
                    remoteKey = remotePin = "";
                }
            }
        }
        public string getRemoteKey()
        {
            return remoteKey;
        }
        public string getRemotePin()
        {
            return remotePin;
        }
        public string EncodeStr(string clearText)
        {
            // no key was exchanged: no conversion is done, EncStr empty.
            if (String.IsNullOrEmpty(this.remoteKey))
            {
                EncStr = "";
                return EncStr;
            }
            byte[] sessionId = new byte[8];
            // remoteKey has the same layout as the response in the constructors: an 8-byte session
            // id, then the server's public key blob.
            byte[] xresponse = Convert.FromBase64String(this.remoteKey);
            byte[] remotePublicKey = new byte[xresponse.Length - 8];
            Array.Copy(xresponse, 0, sessionId, 0, 8);
            Array.Copy(xresponse, 8, remotePublicKey, 0, xresponse.Length - 8);
            byte[] secretKey = DHCrypt.DeriveKeyMaterial(CngKey.Import(remotePublicKey, CngKeyBlobFormat.EccPublicBlob));
            EncStr = EncryptAES(clearText,secretKey, sessionId);
            return EncStr;

        }

    }
}
