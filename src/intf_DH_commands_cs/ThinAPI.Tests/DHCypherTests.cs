/*
 * Exercise DHCypher from the client side: Init against a one-shot HttpListener, and the command
 * and logon constructors against a TestServer holding the server's half of the key. Each
 * encryption test passes only if TestServer.Decrypt recovers the plaintext, so both sides must
 * derive one AES key. The last test shows how list entries are found by PublicKey and expire.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

namespace Sellalor.ThinAPI.Tests
{
    public class DHCypherTests
    {
        /// <summary>
        /// Port 0 makes the OS pick a free loopback port, which the test then binds or leaves
        /// unused.
        /// </summary>
        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void InitExchangesKeysAndEncodeStrEncryptsForTheServer()
        {
            string url = "http://127.0.0.1:" + FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            string rawUrl = null;
            TestServer server = null;
            // The callback answers exactly one request; since Init needs this reply to fill its
            // key and pin, rawUrl and server are set before the asserts read them.
            listener.BeginGetContext(result =>
            {
                HttpListenerContext context = listener.EndGetContext(result);
                rawUrl = context.Request.RawUrl;
                server = new TestServer(context.Request.QueryString["pubkey"]);
                // Both JSON values are URL-escaped, so the asserts below expect Init to unescape
                // them: the key back to server.Response and "a%2bb" to "a+b".
                byte[] body = Encoding.UTF8.GetBytes("{\"key\":\"" + Uri.EscapeDataString(server.Response) + "\",\"pin\":\"a%2bb\"}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            DHCypher client = new DHCypher();
            client.Init(url);
            listener.Stop();
            // PublicKey is put in the query unchanged, so it must already be URL-escaped.
            Assert.Equal("/getdhkey?pubkey=" + client.PublicKey, rawUrl);
            Assert.Equal(server.Response, client.getRemoteKey());
            Assert.Equal("a+b", client.getRemotePin());
            Assert.Equal("clear text", server.Decrypt(client.EncodeStr("clear text")));
        }

        [Fact]
        public void InitWithoutServerLeavesKeyAndPinEmpty()
        {
            DHCypher client = new DHCypher();
            client.Init("http://127.0.0.1:" + FreePort());
            // With nothing listening, Init is expected to leave everything empty rather than
            // throw.
            Assert.Equal("", client.getRemoteKey());
            Assert.Equal("", client.getRemotePin());
            Assert.Equal("", client.EncodeStr("clear text"));
        }

        [Fact]
        public void CommunicationConstructorsWithoutListEntryDoNothing()
        {
            DHCypher cmd = new DHCypher(null, "x", "dir");
            DHCypher logon = new DHCypher(null, "x", "user", "secret");
            // A null entry yields Rc 0 and an empty EncStr, while success below is Rc 1.
            Assert.Equal(0, cmd.Rc);
            Assert.Equal("", cmd.EncStr);
            Assert.Equal(0, logon.Rc);
            Assert.Equal("", logon.EncStr);
        }

        [Fact]
        public void CommandLineIsEncryptedForTheServer()
        {
            DHCypher client = new DHCypher();
            TestServer server = new TestServer(Uri.UnescapeDataString(client.PublicKey));
            DHCypher cmd = new DHCypher(DHCypher.getCryptListItem(client.PublicKey), server.Response, "dir /w");
            Assert.Equal(1, cmd.Rc);
            Assert.Equal("dir /w", server.Decrypt(cmd.EncStr));
        }

        [Fact]
        public void LogonIsEncryptedForTheServer()
        {
            DHCypher client = new DHCypher();
            TestServer server = new TestServer(Uri.UnescapeDataString(client.PublicKey));
            DHCypher logon = new DHCypher(DHCypher.getCryptListItem(client.PublicKey), server.Response, "user", "s&c=t%");
            Assert.Equal(1, logon.Rc);
            // The password's &, = and % are percent-encoded with lowercase hex before encryption.
            Assert.Equal("username=user&password=s%26c%3dt%25", server.Decrypt(logon.EncStr));
        }

        [Fact]
        public void ExpiredListEntryIsLookedUpAsNullAndRemoved()
        {
            DHCypher client = new DHCypher();
            DHCypher.CryptListItem item = DHCypher.getCryptListItem(client.PublicKey);
            FieldInfo creationTime = typeof(DHCypher.CryptListItem).GetField("creationTime", BindingFlags.NonPublic | BindingFlags.Instance);
            // Ageing the private creationTime by 61 seconds expires the entry; restoring it
            // afterwards still gives null, which shows the lookup removed it rather than just
            // skipping it.
            creationTime.SetValue(item, DateTime.Now.AddSeconds(-61));
            Assert.Null(DHCypher.getCryptListItem(client.PublicKey));
            creationTime.SetValue(item, DateTime.Now);
            Assert.Null(DHCypher.getCryptListItem(client.PublicKey));
            // an entry that is not looked up goes when a later one is added
            DHCypher other = new DHCypher();
            item = DHCypher.getCryptListItem(other.PublicKey);
            creationTime.SetValue(item, DateTime.Now.AddSeconds(-61));
            new DHCypher();
            creationTime.SetValue(item, DateTime.Now);
            Assert.Null(DHCypher.getCryptListItem(other.PublicKey));
        }
    }
}
