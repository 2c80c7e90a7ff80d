/*
 * Integration tests against a running hub shared through the Hub collection fixture. One test
 * sends a panel frame and checks that it is relayed to the command server. The other runs the log
 * upload command and inspects the message the SMTP stub writes to disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZigbeeLib.Tests
{
    [Collection("Hub")]
    public class RelayTests
    {
        private readonly HubFixture hub;

        public RelayTests(HubFixture hub)
        {
            this.hub = hub;
        }

        /// <summary>
        /// Discards queued command server lines until one starts with the given prefix. Each wait
        /// lasts up to ten seconds, and a timeout ends the loop; the tests detect that case with
        /// NotNull.
        /// </summary>
        private string CommandServerLine(string start)
        {
            string line;
            while (hub.CommandServer.TryTake(out line, TimeSpan.FromSeconds(10)) && !line.StartsWith(start)) { }
            return line;
        }

        [Fact]
        public void PanelFramesAreRelayedToTheCommandServer()
        {
            Assert.NotNull(CommandServerLine("hub conectado"));
            // Polls the hub log up to 20 times, 250 ms apart, which is about five seconds, before
            // asserting that the connection message was written.
            for (int i = 0; i < 20 && !HubFixture.Log().Contains("Conectado al servidor de comandos"); i++)
                Thread.Sleep(250);
            Assert.Contains("Conectado al servidor de comandos", HubFixture.Log());

            hub.Panel.Send("PCC501", ";IN;5;");

            Assert.NotNull(CommandServerLine("service_status {\"msg\":\";IN;5;\"}"));
        }

        [Fact]
        public void TheLogsAreZippedAndMailedToSupport()
        {
            string mail = Path.Combine(HubFixture.Repo, "stubs", "smtp", "mail");
            Directory.CreateDirectory(mail);
            // Takes a snapshot of the existing mail folders so the message from this command is
            // the one new folder. Single fails if there are none or several.
            var before = Directory.GetDirectories(mail);

            Assert.Equal("Bit?coras envidas", (string)hub.Command("command=upload_logs")["message"]);

            string message = Directory.GetDirectories(mail).Except(before).Single();
            Assert.Contains("\"soporte@soporte.example\"", File.ReadAllText(Path.Combine(message, "envelope.json")));
            using var zip = ZipFile.OpenRead(Directory.GetFiles(message, "logs-*.zip").Single());
            Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd") + ".log", zip.Entries.Select(entry => entry.Name));
        }
    }
}
