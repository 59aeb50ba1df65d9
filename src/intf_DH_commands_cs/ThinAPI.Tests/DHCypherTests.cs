using System;
using System.Reflection;
using Sellalor.ThinAPI;
using Xunit;

namespace Sellalor.ThinAPI.Tests
{
    public class DHCypherTests
    {
        [Fact]
        public void CommunicationConstructorsWithoutListEntryDoNothing()
        {
            DHCypher cmd = new DHCypher(null, "x", "dir");
            DHCypher logon = new DHCypher(null, "x", "user", "secret");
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
            DHCypher logon = new DHCypher(DHCypher.getCryptListItem(client.PublicKey), server.Response, "user", "secret");
            Assert.Equal(1, logon.Rc);
            Assert.Equal("username=user&password=secret", server.Decrypt(logon.EncStr));
        }

        [Fact]
        public void ExpiredListEntryIsLookedUpAsNullAndRemoved()
        {
            DHCypher client = new DHCypher();
            DHCypher.CryptListItem item = DHCypher.getCryptListItem(client.PublicKey);
            FieldInfo creationTime = typeof(DHCypher.CryptListItem).GetField("creationTime", BindingFlags.NonPublic | BindingFlags.Instance);
            creationTime.SetValue(item, DateTime.Now.AddSeconds(-61));
            Assert.Null(DHCypher.getCryptListItem(client.PublicKey));
            creationTime.SetValue(item, DateTime.Now);
            Assert.Null(DHCypher.getCryptListItem(client.PublicKey));
        }
    }
}
