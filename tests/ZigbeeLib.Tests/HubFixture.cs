using System;
using System.IO.Ports;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZigbeeLib.Tests
{
    /// <summary>
    /// The hub as the program starts it, with the shipped settings: a Controller over a pseudo-terminal
    /// linked at the settings' Port, and a Dominus on this machine.
    /// </summary>
    public class HubFixture
    {
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public Panel Panel { get; } = new Panel("/tmp/cdg0");
        public Dominus Dominus { get; } = new Dominus("http://127.0.0.1:8080/web/");
        public Controller Controller { get; } = new Controller();

        public HubFixture()
        {
            if (SerialPort.GetPortNames().Length == 0)
            {
                // OpenZigbee gives up on a machine that lists no serial port; it then finds this one open.
                ZigbeeSerialPort.factory().PortName = "/tmp/cdg0";
                ZigbeeSerialPort.factory().Open();
            }
            Controller.Startup();
        }

        /// <summary>Sends a command to the web port and gives back the JSON inside callbackFunc(...).</summary>
        public JObject Command(string query)
        {
            return Command(50505, query);
        }

        public static JObject Command(int port, string query)
        {
            string body = http.GetStringAsync("http://127.0.0.1:" + port + "/?" + query).Result;
            Assert.StartsWith("callbackFunc(", body);
            return JObject.Parse(body.Substring(13, body.Length - 14));
        }
    }

    [CollectionDefinition("Hub")]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }
}
