using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZigbeeLib.Tests
{
    /// <summary>
    /// The hub as the program starts it, with the shipped settings: a Controller over a pseudo-terminal
    /// linked at the settings' Port, a Dominus on this machine and the command server stand-in.
    /// </summary>
    public class HubFixture : IDisposable
    {
        /// <summary>The checkout, where the stand-ins are.</summary>
        public static readonly string Repo = FindRepo(AppContext.BaseDirectory);

        private readonly Process commandServer;

        /// <summary>What the command server stand-in prints.</summary>
        public BlockingCollection<string> CommandServer { get; } = new BlockingCollection<string>();

        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// All tests share this one panel, Dominus and controller.
        /// </summary>
        public Panel Panel { get; } = new Panel("/tmp/cdg0");
        public Dominus Dominus { get; } = new Dominus("http://127.0.0.1:8080/web/");
        public Controller Controller { get; } = new Controller();

        public HubFixture()
        {
            // The hub is started only after the command server prints its first line, so the
            // server is up before the hub reaches it.
            commandServer = Process.Start(new ProcessStartInfo("node", Path.Combine(Repo, "stubs", "commandserver", "server.js")) { RedirectStandardOutput = true });
            commandServer.OutputDataReceived += (sender, line) => CommandServer.Add(line.Data ?? "");
            commandServer.BeginOutputReadLine();
            Assert.StartsWith("Servidor de comandos", CommandServer.Take());
            if (SerialPort.GetPortNames().Length == 0)
            {
                // OpenZigbee gives up on a machine that lists no serial port; it then finds this one open.
                ZigbeeSerialPort.factory().PortName = "/tmp/cdg0";
                ZigbeeSerialPort.factory().Open();
            }
            Controller.Startup();
        }

        private static string FindRepo(string dir)
        {
            // Walks up one folder at a time; at the root the parent is null and Path.Combine
            // throws.
            return File.Exists(Path.Combine(dir, "ia_hubconsole.sln")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public void Dispose()
        {
            commandServer.Kill();
        }

        /// <summary>Today's log of the hub.</summary>
        public static string Log()
        {
            // The file is picked by today's date, so a test that crosses midnight reads the new
            // day's file.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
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
            // Drops the 13 characters of "callbackFunc(" and the closing ")".
            return JObject.Parse(body.Substring(13, body.Length - 14));
        }
    }

    [CollectionDefinition("Hub")]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }
}
