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
    }
}
