/*
 * Tests the serial framing. ZigbeeProtocol.Data2StxEtx output is compared byte for byte with
 * Panel.Encode and decoded back through DataReceived and StripZigbee. PccPackage is checked for
 * joining frames that arrive in parts.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace ZigbeeLib.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Latin1 maps each byte to one char, so the frame reaches DataReceived unchanged.
        /// </summary>
        private static PccPackage Decode(byte[] frame)
        {
            var protocol = new ZigbeeProtocol();
            Assert.True(protocol.DataReceived(Encoding.Latin1.GetString(frame)));
            return protocol.StripZigbee();
        }

        [Fact]
        public void AFrameIsEncodedWithItsDleDoubledAndDecodedBack()
        {
            // The payload holds a DLE, which is doubled on the wire; decoded, the text reads
            // ";VE;;".
            var sent = ZigbeeProtocol.Data2StxEtx("PCC901", ";VE;\u0010;", 7);
            byte[] frame = sent.Frame.Take(sent.Length).ToArray();

            Assert.Equal(Panel.Encode("PCC901", 7, ";VE;\u0010;"), frame);
            var received = Decode(frame);
            Assert.Equal("PCC901", received.Pcc);
            Assert.Equal(7, received.Consecutive);
            Assert.Equal(";VE;;", received.FrameToString());
            Assert.Equal("VE", received.PackageType);
            Assert.False(received.ChecksumError);
        }

        [Fact]
        public void AVehiclePackageTakesThePccSetOnIt()
        {
            var vehicle = new PackagesTypes.VehiclePackage("PCC001;VH;900123;ABC123;1;1000;800;CHIP01;1;0;0").Set(Pcc: "PCC002");

            Assert.Equal("PCC002", vehicle.Pcc);
            Assert.Equal("ABC123", vehicle.Plate);
        }

        [Fact]
        public void AWrongChecksumIsFlaggedAndAnAckIsRecognised()
        {
            byte[] frame = Panel.Encode("PCC902", 3, "ACK");
            // The byte before the closing DLE ETX is the checksum. Flipping its low bit must set
            // ChecksumError while the ACK payload is still recognised.
            frame[frame.Length - 3] ^= 1;

            var received = Decode(frame);
            Assert.True(received.ChecksumError);
            Assert.True(received.ACK);
        }

        [Fact]
        public void AFrameHoldsUpTo256BytesBeforeItsDleAreDoubled()
        {
            // 247 characters give 6 pcc + 1 consecutive + 1 length + 247 + 1 checksum = 256 bytes,
            // the limit, and one more character throws.
            string data = ";" + new string('\u0010', 246);
            var sent = ZigbeeProtocol.Data2StxEtx("PCC904", data, 1);
            byte[] frame = sent.Frame.Take(sent.Length).ToArray();

            Assert.Equal(Panel.Encode("PCC904", 1, data), frame);
            Assert.Equal(247, Decode(frame).Length);
            Assert.Throws<ArgumentException>(() => ZigbeeProtocol.Data2StxEtx("PCC904", data + ";", 1));
            // With the extra argument 2, even 245 characters are refused.
            Assert.Throws<ArgumentException>(() => ZigbeeProtocol.Data2StxEtx("PCC904", new string(';', 245), 1, 2));
        }

        [Fact]
        public void FramesInPartsAreJoinedAndAnOverflowOrAPartWithoutItsStartIsDiscarded()
        {
            // Start, continuation and final parts join into one frame, and the later parts'
            // leading "K01;" is not repeated. A 3000-byte part sets PositionError, which stays
            // set, and a continuation with no start is flagged too.
            var package = PccPackage.factory("PCC903");
            package.addBytes(Encoding.Latin1.GetBytes("K01;;VE;1"), 9, ZigbeeProtocol.POSICION_INICIAL);
            package.addBytes(Encoding.Latin1.GetBytes("K01;;2;3"), 8, ZigbeeProtocol.POSICION_CONTINUACION);
            package.addBytes(Encoding.Latin1.GetBytes("K01;;4"), 6, ZigbeeProtocol.POSICION_FINAL);
            Assert.Equal("K01;;VE;1;2;3;4", package.FrameToString());

            package.addBytes(Encoding.Latin1.GetBytes("K02;;VE"), 7, ZigbeeProtocol.POSICION_INICIAL);
            package.addBytes(Encoding.Latin1.GetBytes("K02;"), 3000, ZigbeeProtocol.POSICION_CONTINUACION);
            Assert.True(package.PositionError);
            package.addBytes(Encoding.Latin1.GetBytes("K02;;4"), 6, ZigbeeProtocol.POSICION_FINAL);
            Assert.True(package.PositionError);
            package.addBytes(Encoding.Latin1.GetBytes("K03;;2"), 6, ZigbeeProtocol.POSICION_CONTINUACION);
            Assert.True(package.PositionError);
        }
    }
}
