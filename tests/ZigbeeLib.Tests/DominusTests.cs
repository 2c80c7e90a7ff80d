/*
 * Checks the hub's traffic with Dominus end to end. The shared Panel sends frames over the
 * pseudo-terminal, the hub forwards them to the local Dominus server, and that server replies with
 * whatever Answer the test sets. Each test asserts what Dominus received, what came back to the
 * panel, or that the panel heard nothing. All classes in the Hub collection share one HubFixture,
 * so Answer, Down and both queues carry over from test to test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using ZigbeeLib.Exceptions;

namespace ZigbeeLib.Tests
{
    [Collection("Hub")]
    public class DominusTests
    {
        private readonly HubFixture hub;

        public DominusTests(HubFixture hub)
        {
            this.hub = hub;
        }

        /// <summary>
        /// Builds a sale frame. Once the pcc is in front and the text is split on ';', index 3 is
        /// the receipt and index 8 the volume; Sale("1001") puts 1001 at parts[3].
        /// </summary>
        private static string Sale(string receipt, string volume = "10000")
        {
            return ";VE;20261211101010;" + receipt + ";1;2;1;9500;" + volume + ";95000;0;ABC123;1000;7;19;55;FE;2001;1;0;0;0;0;AB";
        }

        [Fact]
        public void ASaleIsRegisteredAtDominusAndTheAnswerGoesBackToThePanel()
        {
            var receipts = new HashSet<string>();
            // A new receipt gets ACK0 and a receipt already seen gets NACK with code 02, so
            // sending 1001 twice checks that the second answer reaches the panel too.
            hub.Dominus.Answer = q =>
            {
                string[] parts = q.Split(';');
                return receipts.Add(parts[3]) ? parts[0] + ";ACK0;" + parts[3] : parts[0] + ";NACK;" + parts[3] + ";02";
            };

            hub.Dominus.Clear();
            hub.Panel.Send("PCC101", Sale("1001"));
            // Dominus answers with the pcc in front, but the panel receives only the text from the
            // first ';' on, addressed to PCC101.
            Assert.Equal(";ACK0;1001", hub.Panel.Expect("PCC101", ";"));
            var received = hub.Dominus.Received.Take();
            Assert.Equal("PCC101" + Sale("1001"), received.Query);
            // With the shipped settings the query travels Base64-encoded, and the local server
            // undoes that before queuing.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(received.Query)), received.Raw);

            hub.Panel.Send("PCC101", Sale("1001"));
            Assert.Equal(";NACK;1001;02", hub.Panel.Expect("PCC101", ";"));

            // A frame cut after six fields and a sale with volume 10.5 are answered NACK with
            // codes 01 and 03, which the Answer above never produces.
            hub.Panel.Send("PCC101", ";VE;20261211101010;1002;1;2");
            Assert.Equal(";NACK;1002;01", hub.Panel.Expect("PCC101", ";"));
            hub.Panel.Send("PCC101", Sale("1003", "10.5"));
            Assert.Equal(";NACK;1003;03", hub.Panel.Expect("PCC101", ";"));
        }

        [Fact]
        public void AShiftCloseKeepsTheHoseClosesAndSendsOneCloseToDominus()
        {
            hub.Dominus.Answer = q => q.Split(';')[0] + ";CI;ACK;77";
            string hose1 = ";CI;20261211060000;20261211140000;1;1;1;1000;2000;10000;20000;31;7;9500;0;FE";
            string hose2 = ";CI;20261211060000;20261211140000;1;2;2;500;900;5000;9000;32;7;9800;1;FE";

            // Each hose frame is acknowledged with ACK0 and the frame's field at index 11 (31,
            // then 32), while Answer only ever returns ACK 77.
            hub.Panel.Send("PCC102", hose1);
            Assert.Equal(";CI;ACK0;31", hub.Panel.Expect("PCC102", ";"));
            hub.Panel.Send("PCC102", hose2);
            Assert.Equal(";CI;ACK0;32", hub.Panel.Expect("PCC102", ";"));
            // The close frame leads to one CI query that joins the close's times and fields with
            // both kept hose frames, shown in full below. Its answer, 77, goes back to the panel.
            hub.Panel.Send("PCC102", ";CF;20261211060000;20261211140000;33;7;2;FE;0;1");

            Assert.Equal(";CI;ACK;77", hub.Panel.Expect("PCC102", ";"));
            Assert.Equal("PCC102;CI;20261211060000;20261211140000;2;7;1;1;1;1000;2000;10000;20000;1;2;2;500;900;5000;9000;33;NE;1;",
                hub.Dominus.Expect("PCC102;CI;"));

            // Frames that arrive while Dominus takes its time with a sale reach it in their order
            hub.Dominus.Answer = q =>
            {
                if (!q.Contains(";VE;"))
                    return q.Split(';')[0] + ";CI;ACK;77";
                // Holding the sale's answer 1.5 s means the hose and close frames arrive while the
                // sale is pending. The joined CI query must still carry both hoses.
                Thread.Sleep(1500);
                return "PCC109;ACK0;1011";
            };
            hub.Panel.Send("PCC109", Sale("1011"));
            hub.Panel.Send("PCC109", hose1);
            hub.Panel.Send("PCC109", hose2);
            hub.Panel.Send("PCC109", ";CF;20261211060000;20261211140000;33;7;2;FE;0;1");
            Assert.Equal("PCC109;CI;20261211060000;20261211140000;2;7;1;1;1;1000;2000;10000;20000;1;2;2;500;900;5000;9000;33;NE;1;",
                hub.Dominus.Expect("PCC109;CI;"));
        }

        /// <summary>
        /// Each row gives the panel frame, the raw Dominus answer and what the panel must receive.
        /// Version100 strips the pcc and reorders or trims fields (VA, VI), or passes the answer as
        /// it is (VB).
        /// </summary>
        [Theory]
        [InlineData(";VA;CHIP01;;", "PCC103;VA;CHIP01;ABC123;JUAN PEREZ;900123;1;2;000000;5;6;;8;TRANSPORTES DEL NORTE", ";VA;ABC123;JUAN PEREZ;900123;TRANSPORTES DEL NORTE;1;1000000;8;5;1;2;")]
        [InlineData(";VI;CHIP02;1234;", "PCC103;VI;CHIP02;ABC123;JUAN;PEREZ;1;2;3;5;6;7;8;9", ";VI;JUAN;PEREZ;")]
        [InlineData(";VB;900123;", "PCC103;VB;1E1;JUAN PEREZ;900123", "PCC103;VB;1E1;JUAN PEREZ;900123")]
        [InlineData(";TA;900123;", "PCC103;TA;900123;JUAN;1;2;3;4;5;6;7", ";TA;900123;JUAN;1;2;3;4;5;6;7")]
        [InlineData(";TV;20261211101010;2001;1;", "PCC103;ACK0;2001;", ";ACK0;2001;")]
        [InlineData(";IN;1;", "PCC103;IN;ACK", ";IN;ACK")]
        public void AFrameIsAnsweredWithWhatVersion100FormatsFromDominus(string frame, string dominus, string panel)
        {
            hub.Dominus.Answer = q => dominus;
            // Clearing first keeps older frames to PCC103 from matching the empty start used
            // below.
            hub.Panel.Clear();

            hub.Panel.Send("PCC103", frame);

            // The frame's first four characters, such as ";VA;", pick this query out from any
            // others still queued.
            Assert.Equal("PCC103" + frame, hub.Dominus.Expect("PCC103" + frame.Substring(0, 4)));
            Assert.Equal(panel, hub.Panel.Expect("PCC103", ""));
        }

        [Fact]
        public void WithCryptoOffInItsOwnSectionDominusReceivesThePlainFrameAlsoAfterAConnectionError()
        {
            // A separate Version100 reads its own section, Estacion, which points at the same
            // local server with Crypto off.
            string settings = Path.GetTempFileName();
            File.WriteAllText(settings, "[Estacion]\nUrl = http://127.0.0.1:8080/web\nCrypto = false\n");
            var dominus = new ZigbeeLib.AlneDex.Versions.Version100 { Name = "Estacion" };
            dominus.Settings(new Nini.Config.IniConfigSource(settings));
            dominus.Startup();
            hub.Dominus.Answer = q => "PCC108;ACK0;1008";
            hub.Dominus.Clear();

            Assert.True(dominus.ProcessPackage("PCC108", Sale("1008"), "VE"));
            Assert.Equal(";ACK0;1008", dominus.Response);
            // The plain frame holds ';', so the local server does not decode it and Raw equals the
            // frame as sent.
            Assert.Equal("PCC108" + Sale("1008"), hub.Dominus.Received.Take().Raw);
            hub.Dominus.Down = true;
            // While the listener is stopped the call throws ConnectionErrorException, and the same
            // instance works again once it restarts.
            Assert.Throws<ConnectionErrorException>(() => dominus.ProcessPackage("PCC108", Sale("1009"), "VE"));
            hub.Dominus.Down = false;
            Assert.True(dominus.ProcessPackage("PCC108", Sale("1010"), "VE"));
            Assert.Equal("PCC108" + Sale("1010"), hub.Dominus.Received.Take().Raw);
            File.Delete(settings);
        }

        [Theory]
        [InlineData(";CR;2;G;1;1;0;")]
        [InlineData(";CC;1;")]
        [InlineData(";CD;CDG001;1;")]
        public void NoticesReachDominusAndThePanelGetsNoAnswer(string frame)
        {
            // Answers with the query's first ten characters plus ACK, such as PCC104;CR;ACK, yet
            // the panel must stay silent for three seconds.
            hub.Dominus.Answer = q => q.Substring(0, 10) + "ACK";
            hub.Panel.Clear();

            hub.Panel.Send("PCC104", frame);

            Assert.Equal("PCC104" + frame, hub.Dominus.Expect("PCC104" + frame.Substring(0, 4)));
            Assert.True(hub.Panel.Silent("PCC104"));
        }

        /// <summary>
        /// Each answer is one Version100 cannot use: a VA answer of only four fields, an empty
        /// answer to a sale, and NO to a TV frame.
        /// </summary>
        [Theory]
        [InlineData(";VA;CHIP09;;", "PCC105;VA;CHIP09;ABC")]
        [InlineData(";VE;20261211101010;1009;1;2;1;9500;10000;95000;0;ABC123;1000;7;19;55;FE;2001;1;0;0;0;0;AB", "")]
        [InlineData(";TV;20261211101010;2009;1;", "PCC105;NO")]
        public void AnAnswerVersion100CannotTakeLeavesThePanelUnanswered(string frame, string dominus)
        {
            hub.Dominus.Answer = q => dominus;
            hub.Panel.Clear();

            hub.Panel.Send("PCC105", frame);

            Assert.True(hub.Panel.Silent("PCC105"));
        }

        [Fact]
        public void WhenDominusIsDownTheHubLogsItAndThePanelGetsNoAnswer()
        {
            hub.Dominus.Down = true;
            hub.Panel.Clear();
            // The finally restarts the listener even if the assertion fails, because later tests
            // share this Dominus.
            try
            {
                hub.Panel.Send("PCC106", Sale("1006"));
                Assert.True(hub.Panel.Silent("PCC106"));
            }
            finally
            {
                hub.Dominus.Down = false;
            }
            Assert.Contains("Error de conexión Web en Dominus", HubFixture.Log());
        }

        [Fact]
        public void RequestsGoToDominusThroughTheController()
        {
            // Only task queries (TK) get an answer, a CR line; every other query gets an empty
            // body.
            hub.Dominus.Answer = q => q.StartsWith("PCC107;TK;") ? "PCC107;CR;2;0;" : "";

            // no_data_received with TM 60 becomes PCC107;CC;TM60;, software_version becomes an SV
            // query, and programmed_tasks leaves Dominus's CR answer in Response.
            Assert.True(hub.Controller.MakeRequest("no_data_received", new Dictionary<string, string> { { "pcc", "PCC107" }, { "TM", "60" } }, false));
            Assert.Equal("PCC107;CC;TM60;", hub.Dominus.Expect("PCC107;CC;"));
            Assert.True(hub.Controller.MakeRequest("programmed_tasks", new Dictionary<string, string> { { "pccs", "PCC107;PCC108" } }, false));
            Assert.Equal("PCC107;CR;2;0;", hub.Controller.Response);
            Assert.True(hub.Controller.MakeRequest("software_version", new Dictionary<string, string> { { "pcc", "PCC107" }, { "4A", "1.0" } }, false));
            Assert.Equal("PCC107;SV;4A1.0;", hub.Dominus.Expect("PCC107;SV;"));

            // A request type the controller does not know returns false, with a message naming it.
            Assert.False(hub.Controller.MakeRequest("nothing", new Dictionary<string, string>(), false));
            Assert.Equal("Dominus no soporta peticiones tipo nothing", hub.Controller.Response);
        }
    }
}
