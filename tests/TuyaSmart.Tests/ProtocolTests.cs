/*
 * Tests how frames and payloads are encoded and decoded for LAN traffic. DeviceFrame builds a
 * frame the way a device would, and DecodeDeviceData must return its command and payload and throw
 * ProtocolViolationException for a damaged checksum or a damaged end. The encryption test runs
 * once for each version string and checks that the payload decrypts back and that a changed
 * checksum is refused.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using TuyaSmart.Device;
using Xunit;

namespace TuyaSmart.Tests
{
    public class ProtocolTests
    {
        private const string LocalKey = "0123456789abcdef";

        /// <summary>
        /// A frame as a device sends it: a 4-byte return code, then the payload.
        /// </summary>
        internal static byte[] DeviceFrame(string payload, TuyaDeviceCommand command)
        {
            // Four zero bytes serve as the return code, put ahead of the UTF-8 payload.
            var data = new byte[4].Concat(Encoding.UTF8.GetBytes(payload)).ToArray();
            return TuyaNetwork.ConstructBuffer(data, command);
        }

        [Fact]
        public void DeviceFrameDecodesAndDamagedFramesAreRejected()
        {
            var frame = DeviceFrame("{\"devId\":\"d1\"}", TuyaDeviceCommand.TcpStatus);

            var (command, payload) = TuyaNetwork.DecodeDeviceData(frame);
            Assert.Equal((int)TuyaDeviceCommand.TcpStatus, command);
            Assert.Equal("{\"devId\":\"d1\"}", payload);

            var badCrc = (byte[])frame.Clone();
            // Flips the byte just before the last four, which the test treats as part of the
            // checksum.
            badCrc[badCrc.Length - 5] ^= 0xFF;
            Assert.Throws<ProtocolViolationException>(() => TuyaNetwork.DecodeDeviceData(badCrc));

            var badSuffix = (byte[])frame.Clone();
            // Zeroes the final byte, which belongs to the frame's trailing suffix.
            badSuffix[badSuffix.Length - 1] = 0;
            Assert.Throws<ProtocolViolationException>(() => TuyaNetwork.DecodeDeviceData(badSuffix));
        }

        [Theory]
        [InlineData("3.1")]
        [InlineData("2.1")]
        public void EncryptedPayloadDecryptsAndAChangedChecksumIsRejected(string version)
        {
            const string json = "{\"dps\":{\"1\":true}}";
            var encrypted = Encoding.UTF8.GetString(TuyaNetwork.CreateEncryptedPayload(json, LocalKey, version));

            // The encrypted text begins with the version string.
            Assert.StartsWith(version, encrypted);
            Assert.Equal(json, TuyaNetwork.DecryptDeviceData(encrypted, LocalKey, version));

            // Swaps the character right after the version for a different digit, "1" if it was "0"
            // and otherwise "0", so the text always changes.
            var checksumChar = encrypted[version.Length] == '0' ? "1" : "0";
            var changed = version + checksumChar + encrypted.Substring(version.Length + 1);
            Assert.Throws<ProtocolViolationException>(() => TuyaNetwork.DecryptDeviceData(changed, LocalKey, version));
        }
    }
}
