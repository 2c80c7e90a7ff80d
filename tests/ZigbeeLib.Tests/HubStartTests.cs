/*
 * Queries the running hub's web command port through HubFixture.Command and checks the JSON it
 * returns. It covers the service status (link /tmp/cdg0, CDG name, panels heard), status without a
 * pcc, unknown commands and the bound address.
 */
using System.Net.Sockets;
using Xunit;

namespace ZigbeeLib.Tests
{
    [Collection("Hub")]
    public class HubStartTests
    {
        private readonly HubFixture hub;

        public HubStartTests(HubFixture hub)
        {
            this.hub = hub;
        }

        [Fact]
        public void ServiceStatusShowsTheOpenPortAndThePanelsHeard()
        {
            // The IN frame makes PCC007 a heard panel, so it shows in pcc_list.
            hub.Panel.Send("PCC007", ";IN;1;");
            var answer = hub.Command("command=service_status");

            Assert.False((bool)answer["error"]);
            Assert.Equal("/tmp/cdg0", (string)answer["data"]["com"]);
            Assert.Equal("True", (string)answer["data"]["isopen"]);
            Assert.Equal("CDG001", (string)answer["data"]["cdg"]);
            Assert.False(string.IsNullOrEmpty((string)answer["data"]["version"]));
            Assert.Contains("PCC007", ((string)answer["data"]["pcc_list"]).Split(','));
        }

        [Fact]
        public void StatusWithoutPccIsTheServiceStatus()
        {
            Assert.Equal("True", (string)hub.Command("command=status")["data"]["isopen"]);
        }

        [Fact]
        public void TheWebPortTakesCommandsOnTheLoopbackAddressOnly()
        {
            Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.2", 50505));
        }

        [Fact]
        public void AnUnknownCommandIsAnsweredWithAnError()
        {
            var answer = hub.Command("command=nothing");

            Assert.True((bool)answer["error"]);
            Assert.Equal("Comando desconocido: nothing", (string)answer["message"]);
        }
    }
}
