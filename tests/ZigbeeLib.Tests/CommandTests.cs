/*
 * xUnit tests that drive the hub through the shared HubFixture. Each test tells the simulated
 * panel how to answer frames through Panel.Replies, or the simulated Dominus through
 * Dominus.Answer, then sends a web command with hub.Command and checks the fields of the answer
 * and the frames the panel received. The constructor clears the panel's replies and received data,
 * so every test starts from the same panel state while the hub itself is shared. Several tests
 * sleep so that a late answer or a timed step falls where the hub expects it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace ZigbeeLib.Tests
{
    /// <summary>
    /// xUnit does not run tests in the same collection in parallel, so these tests never share the
    /// panel at the same time.
    /// </summary>
    [Collection("Hub")]
    public class CommandTests
    {
        private readonly HubFixture hub;

        public CommandTests(HubFixture hub)
        {
            this.hub = hub;
            hub.Panel.Replies.Clear();
            hub.Panel.Clear();
        }

        private static string Info(string cdg)
        {
            // Puts cdg at index 12 of the split frame, counting the empty field before the first
            // ';'. Tests use it as the panel's answer to both ;CR;2;A; and ;CR;2;C;.
            return ";CR;2;A;20261211101010;2;3;3;1;1;1;1;" + cdg + ";V5.0;20260101;1200;1;0";
        }

        private void Reply(string command, string reply)
        {
            // The payload is ignored, and a later registration for the same frame replaces the
            // earlier one.
            hub.Panel.Replies[command] = payload => reply;
        }

        /// <summary>
        /// Each case gives the query, the frame the panel must receive, the panel's reply, the
        /// expected message, and one data key with its value. For example, the status reply ending
        /// in 25 must come back as possale "25".
        /// </summary>
        [Theory]
        [InlineData("status&pcc=PCC301", ";CR;2;G;", ";CR;2;G;1;0;0;0;0;0;0;0;1;25", "Comando Status Procesado", "possale", "25")]
        [InlineData("info2&pcc=PCC301", ";CR;2;M;", ";CR;2;M;Z2.1;2;1234;CDG002;0", "Comando Info2 Procesado", "cdg2", "CDG002")]
        [InlineData("get_price&pcc=PCC301", ";CR;2;D;", ";CR;2;D;2;3;9500;9800", "Comando GetPrice Procesado", "price2", "9800")]
        [InlineData("manual&pcc=PCC301&cmd=;CR;2;G;", ";CR;2;G;", ";CR;2;G;1;1", "Respuesta: ;CR;2;G;1;1", "pcc", "PCC301")]
        public void APanelQueryIsAnsweredWithTheFieldsOfThePanelsReply(string query, string frame, string reply, string message, string key, string value)
        {
            Reply(frame, reply);

            var answer = hub.Command("command=" + query);

            // The first frame the panel got must be the command's own frame.
            Assert.Equal(frame, hub.Panel.Expect("PCC301", ";"));
            Assert.Equal(message, (string)answer["message"]);
            Assert.Equal(value, (string)answer["data"][key]);
        }

        [Theory]
        [InlineData("change_date&date=20261211101010", ";CR;2;3;20261211101010;", "A", "Comando ChangeDate Procesado")]
        [InlineData("change_price&date=20261211&prices=9500,9800", ";CR;2;6;20261211;9500,9800;", "ACK", "Comando ChangePrice Procesado")]
        [InlineData("change_mark&codMark=2", ";CR;2;J;2;", "A", "Comando Info Procesado")]
        [InlineData("change_receipt&receipt=1001", ";CR;2;H;1001;", "K", "Comando ChangeReceipt Procesado")]
        [InlineData("change_bill&bill=2001", ";CR;2;I;2001;", "K", "Comando ChangeBill Procesado")]
        [InlineData("set_cdg&cdg=CDG005&prefix=FE&start=1&end=5000&cdg2=CDG006", ";CR;2;C;CDG005;FE;1;5000;CDG006;", "A", "Comando Info Procesado")]
        [InlineData("set_config&conf1=1&conf2=0&hoses=2&nFaces=2&nHoses=3", ";CR;2;5;2;3;2;1;0;", "ACK", "Comando SetConfig Procesado")]
        [InlineData("display_price&nFaces=2&nDisplays=1&nDigits=5&fraction=0&brightness=9&decimal=2&product=1", ";CR;2;T;2;1;5;0;9;2;1;", "ACK", "Comando DisplayPrice Procesado")]
        [InlineData("open", ";CR;2;F;", "ACK", "Comando Open Procesado")]
        [InlineData("close", ";CR;2;1;", "ACK", "Comando Close Procesado")]
        [InlineData("restart", ";CR;2;0;", "ACK", "Comando Restart Procesado")]
        [InlineData("resend_sales", ";CR;2;Z;", "ACK", "Comando ResendSales Procesado")]
        [InlineData("resend_closes", ";CR;2;Y;", "ACK", "Comando ResendCloses Procesado")]
        [InlineData("del_last_sale", ";CR;2;X;", "ACK", "Comando DelLastSale Procesado")]
        [InlineData("del_last_close", ";CR;2;W;", "ACK", "Comando DelLastClose Procesado")]
        public void APanelSettingOrActionIsSentAndItsReplyAnswered(string query, string frame, string reply, string message)
        {
            // "A" picks an Info frame and "K" picks a fixed K frame; any other code makes the
            // panel answer ";CR;ACK". For example, change_receipt and change_bill get the K frame.
            Reply(frame, reply == "A" ? Info("CDG001") : reply == "K" ? ";CR;2;K;1001;1;5000;2001;FE" : ";CR;ACK");

            var answer = hub.Command("command=" + query + "&pcc=PCC302");

            Assert.Equal(frame, hub.Panel.Expect("PCC302", ";"));
            Assert.Equal(message, (string)answer["message"]);
            Assert.False((bool)answer["error"]);
        }

        [Theory]
        [InlineData("open", ";CR;2;F;", "Comando Open no pudo ser Procesado")]
        [InlineData("change_bill&bill=9", ";CR;2;I;9;", "El Numero de factura no corresponde al Rango de la numeracion.")]
        [InlineData("change_receipt&receipt=9", ";CR;2;H;9;", "Comando ChangeReceipt no pudo ser Procesado")]
        public void APanelRefusalIsAnsweredWithAnError(string query, string frame, string message)
        {
            // The same NACK gives each command its own error text; change_bill reports that the
            // number is out of range.
            Reply(frame, ";CR;NACK");

            var answer = hub.Command("command=" + query + "&pcc=PCC303");

            Assert.Equal(message, (string)answer["message"]);
            Assert.True((bool)answer["error"]);
        }

        [Fact]
        public void EachLineOfATransmissionWaitsForItsAckAndATransmitterServesAgain()
        {
            Reply(";A;", "ACK");
            var transmit = new ZigbeeTransmit("PCC320", hub.Controller.Port);

            // Two lines joined by NewLine must reach the panel as two separate frames, in order.
            transmit.Transmit(";A;" + Environment.NewLine + ";B;");
            Assert.Equal(";A;", hub.Panel.Expect("PCC320", ";"));
            Assert.Equal(";B;", hub.Panel.Expect("PCC320", ";"));
            // The same transmitter is then used eleven times, and all eleven frames must arrive.
            for (int i = 0; i < 11; i++)
                transmit.Transmit(";C;");
            for (int i = 0; i < 11; i++)
                Assert.Equal(";C;", hub.Panel.Expect("PCC320", ";"));
        }

        [Fact]
        public void AnAnswerThatComesAfterItsRequestEndedIsNotTheNextRequestsAnswer()
        {
            // The reply to the manual frame is held 5500 ms, so it can come while get_price is
            // waiting. The test requires get_price to be answered from its own ;CR;2;D; reply.
            hub.Panel.Replies[";CR;2;G;9"] = payload =>
            {
                Thread.Sleep(5500);
                return ";CR;2;G;9;9";
            };
            hub.Panel.Replies[";CR;2;D;"] = payload =>
            {
                Thread.Sleep(500);
                return ";CR;2;D;2;3;9500;9800";
            };

            hub.Command("command=manual&pcc=PCC321&cmd=;CR;2;G;9");
            Thread.Sleep(1000);

            Assert.Equal("Comando GetPrice Procesado", (string)hub.Command("command=get_price&pcc=PCC321")["message"]);
        }

        [Fact]
        public void LoginAndServerTimeAreAskedToDominus()
        {
            // Computed the same way as Crypto.HashPassword: MD5 of the UTF-8 text as lowercase
            // hex.
            string md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("admin"))).ToLowerInvariant();
            // The fake Dominus compares the whole query text, so any other hash or field order
            // gets the NACK.
            hub.Dominus.Answer = q => q == "PCC000;AU;3Badmin;3C" + md5 + ";" ? "01ACK;3Badmin;3D1;3EAdministrador"
                : q == "PCC000;TT;" ? "20261211101010" : "01NACK;07Usuario o clave invalidos";

            var login = hub.Command("command=login&username=admin&password=admin");
            Assert.Equal("Se autentico exitosamente el usuario admin", (string)login["message"]);
            Assert.Equal("Administrador", (string)login["data"]["role_alias"]);
            // A wrong password changes the hash, which gets the NACK and an error answer.
            Assert.True((bool)hub.Command("command=login&username=admin&password=x")["error"]);

            var time = hub.Command("command=server_time");
            Assert.Equal("20261211101010", (string)time["message"]);
            Assert.False((bool)time["error"]);
            // A four-character answer in place of the 14-digit time must be reported as an error.
            hub.Dominus.Answer = q => "2026";
            Assert.True((bool)hub.Command("command=server_time")["error"]);
        }

        [Fact]
        public void ASaleFromDominusIsPrintedLineByLine()
        {
            // Only a print query for sale 5001 from admin gets the sale; every other query gets a
            // NACK.
            hub.Dominus.Answer = q => q.StartsWith("PCC000;IV;admin;") && q.EndsWith(";5001")
                ? "PCC001;IV;ACK;5001;95000;10000;9500;2;1;ABC123;1000;CORRIENTE;10:10:10;2026-12-11;JUAN;900123;5001;Recibo ?I\\nVolumen ?G;PR0001;;FE;2001;Calle 1;300"
                : "PCC000;NACK;02";

            var printed = hub.Command("command=print&sale=5001&prt=PR0003&username=admin&password=admin");
            Assert.Equal("Venta impresa en la PR0003", (string)printed["message"]);
            Assert.Contains("Recibo 5001\nVolumen 10.000", hub.Panel.Transmission("PR0003"));

            Assert.Equal("Numero de venta invalida", (string)hub.Command("command=print&sale=5002&prt=PR0003&username=admin&password=admin")["message"]);
            // With no printer, user or password given, all three complaints come back joined in
            // one message.
            var missing = hub.Command("command=print&sale=5001");
            Assert.True((bool)missing["error"]);
            Assert.Equal("No se especific? impresora. No se especific? usuario. No se especific? contrase?a", (string)missing["message"]);
        }

        [Theory]
        [InlineData("recibo=1001", "Recibo No: 1001", "Impresion finalizada del recibo 1001")]
        [InlineData("factura=2001&prefijo=FE&fac_numero=2001", "Factura No: FE-2001", "Impresion finalizada del factura 2001")]
        [InlineData("recibo=1002&plantilla=Hola%20?I", "Hola 1002", "Impresion finalizada del recibo 1002")]
        public void AReceiptIsPrintedFromItsTemplate(string query, string text, string message)
        {
            var answer = hub.Command("command=print_receipt&prt=PR0004&" + query);

            Assert.Equal(message, (string)answer["message"]);
            Assert.Contains(text, hub.Panel.Transmission("PR0004"));
        }

        /// <summary>Downloads the receipt format from Dominus to the panel and gives back the text the panel receives.</summary>
        private string DownloadReceipt(string pcc)
        {
            // The panel must first receive ;CR;2;A;. The confirmation is sent 300 ms later and
            // must make the panel receive ;CR;2;C;CDG000;;;;;.
            Assert.Equal("Recibo descargado", (string)hub.Command("command=download_receipt&pcc=" + pcc + "&type=R&username=admin&password=admin")["message"]);
            Assert.Equal(";CR;2;A;", hub.Panel.Expect(pcc, ";"));
            Thread.Sleep(300);
            hub.Command("command=download_receipt&pcc=" + pcc + "&sendReceiptConfirm=1");
            Assert.Equal(";CR;2;C;CDG000;;;;;", hub.Panel.Expect(pcc, ";"));
            return hub.Panel.Transmission(pcc);
        }

        [Fact]
        public void AReceiptFormatFromDominusIsDownloadedToThePanel()
        {
            // Dominus copies the first six characters of the query, the pcc, into its ACK.
            hub.Dominus.Answer = q => q.Contains(";FR;R;admin;") ? q.Substring(0, 6) + ";ACK;Recibo ?I\\nGracias" : "PCC310;NACK;Usuario o clave invalidos";
            // Cancelling before any download must send nothing to the panel.
            hub.Command("command=download_receipt&pcc=PCC313&cancelReceipt=1");
            Assert.True(hub.Panel.Silent("PCC313"));

            Reply(";CR;2;A;", Info("CDG001"));
            Reply(";CR;2;C;CDG000", Info("CDG000"));
            Reply(";CR;2;C;CDG001", Info("CDG001"));
            // The transmission is "A" followed by the template, with \\n turned into a newline.
            Assert.Equal("ARecibo ?I\nGracias", DownloadReceipt("PCC313"));
            // After the download, the panel's own CDG001 is written back.
            Assert.Equal(";CR;2;C;CDG001;;;;;", hub.Panel.Expect("PCC313", ";"));
            Thread.Sleep(500);

            // A panel that has CDG000 already keeps it, and the next download restores that panel's own code
            Reply(";CR;2;A;", Info("CDG000"));
            Assert.Equal("ARecibo ?I\nGracias", DownloadReceipt("PCC314"));
            // The panel already reports CDG000, so no restoring frame follows.
            Assert.True(hub.Panel.Silent("PCC314"));
            Reply(";CR;2;A;", Info("CDG001"));
            // The restore to CDG001 must still be sent even when the panel has no reply for it.
            hub.Panel.Replies.TryRemove(";CR;2;C;CDG001", out _);
            Assert.Equal("ARecibo ?I\nGracias", DownloadReceipt("PCC310"));
            Assert.Equal(";CR;2;C;CDG001;;;;;", hub.Panel.Expect("PCC310", ";"));
            Assert.Equal("stop", (string)hub.Command("command=download_receipt&pcc=PCC310&statusReceipt=1")["message"]);
        }

        /// <summary>A panel whose codes are CDG001 and CDG002, and that takes CDG000 for both. Its gap after an
        /// earlier test's frame passes first: the hub asks ;CR;2;M; 100 ms after ;CR;2;A;, and the answer must come between.</summary>
        private void ReplyWithCdgCodes()
        {
            Thread.Sleep(200);
            Reply(";CR;2;A;", Info("CDG001"));
            Reply(";CR;2;M;", ";CR;2;M;Z2.1;2;1234;CDG002;0");
            Reply(";CR;2;C;CDG000", Info("CDG000"));
        }

        [Fact]
        public void AReceiptTemplateIsProgrammedOnThePanel()
        {
            ReplyWithCdgCodes();

            hub.Command("command=program_receipt&pcc=PCC311&receipt=1&template=Recibo%20?I");

            // Both codes are set to CDG000 before the template is sent. Afterwards CDG001 from the
            // ;CR;2;A; reply and CDG002 from the ;CR;2;M; reply are written back.
            Assert.Equal(";CR;2;C;CDG000;;;;CDG000;", hub.Panel.Expect("PCC311", ";CR;2;C;"));
            Assert.Equal("ARecibo ?I", hub.Panel.Transmission("PCC311"));
            Assert.Equal(";CR;2;C;CDG001;;;;CDG002;", hub.Panel.Expect("PCC311", ";"));
            Assert.Equal("stop", (string)hub.Command("command=program_receipt&pcc=PCC311&statusReceipt=1")["message"]);
        }

        [Fact]
        public void AReceiptProgrammingCanBeCancelled()
        {
            ReplyWithCdgCodes();
            hub.Panel.Replies["\u0003"] = payload =>
            {
                Thread.Sleep(300);
                return "ACK";
            };

            hub.Command("command=program_receipt&pcc=PCC312&receipt=1&template=" + new string('X', 2500));
            var cancel = hub.Command("command=program_receipt&pcc=PCC312&cancelReceipt=1");

            // Either message is accepted, since the test does not fix which step the cancel
            // reaches. The original codes must be restored in both cases.
            Assert.Contains((string)cancel["message"], new[] { "El envio de Recibos fue cancelado por el usuario.", "Restableciendo codigos CDG1: CDG001, CDG2: CDG002" });
            Assert.Equal(";CR;2;C;CDG001;;;;CDG002;", hub.Panel.Expect("PCC312", ";CR;2;C;CDG001"));
        }
    }
}
