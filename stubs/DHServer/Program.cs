// Stand-in for the remote server's key exchange, which can't be had here. It answers GET /getdhkey?pubkey=...
// with its own public key and, when a pin was given at start, that pin encrypted for the session.
// Run: mono DHServer.exe http://127.0.0.1:PORT/ [pin]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using Sellalor.ThinAPI;

namespace DHServer
{
    // A DHCypher for its EncryptAES, the form in which the pin travels.
    class Program : DHCypher
    {
        static void Main(string[] args)
        {
            Program pinCypher = new Program();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("DHServer listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string pubkey = context.Request.QueryString["pubkey"];
                if (context.Request.Url.AbsolutePath != "/getdhkey" || pubkey == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                ECDiffieHellmanCng server = new ECDiffieHellmanCng();
                server.HashAlgorithm = CngAlgorithm.Sha256;
                byte[] key = server.DeriveKeyMaterial(CngKey.Import(Convert.FromBase64String(pubkey), CngKeyBlobFormat.EccPublicBlob));
                byte[] sessionId = new byte[8];
                RandomNumberGenerator.Create().GetBytes(sessionId);
                Dictionary<string, string> answer = new Dictionary<string, string>();
                answer["key"] = HttpUtility.UrlEncode(Convert.ToBase64String(sessionId.Concat(server.PublicKey.ToByteArray()).ToArray()));
                if (args.Length > 1) answer["pin"] = HttpUtility.UrlEncode(pinCypher.EncryptAES(args[1], key, sessionId));
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                Console.WriteLine("Key exchanged with " + pubkey);
            }
        }
    }
}
