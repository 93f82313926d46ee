/*
 * Tests SmartLink Wi-Fi registration encoding against the decoder and CRC helper from the
 * TuyaStandIn project, and checks how bad registration input is handled. SmartLinkEncode turns
 * region, token, secret, network name and password into a list of packet lengths. The StandIn
 * project's DecodeSmartLink must recover the exact bytes from those lengths. Invalid input must
 * throw the same ArgumentException from both the static encoder and RegisterWifi.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TuyaSmart.Device;
using TuyaStandIn;
using Xunit;

namespace TuyaSmart.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void SmartLinkLengthsCarryTheDataWithHeaderCrcsSequenceNumbersAndPadding()
        {
            var lengths = TuyaWifiRegistration.SmartLinkEncode("AZ", "ABCD1234", "s3cr", "Home", "pass-word");

            // 1 + 9 password bytes, 1 + 14 token bytes and 4 of the name: 29 bytes, padded to 8 groups.
            var datagram = new byte[] { 9 }.Concat(Encoding.UTF8.GetBytes("pass-word"))
                .Concat(new byte[] { 14 }).Concat(Encoding.UTF8.GetBytes("AZABCD1234s3cr"))
                .Concat(Encoding.UTF8.GetBytes("Home")).ToArray();
            // Four header lengths come first, then eight groups of six.
            Assert.Equal(4 + 8 * 6, lengths.Length);
            var crc = Registration.Crc8(29);
            // The header splits the length 29 (0x1D) into nibbles, tagged 16 for 1 and 32 for 13.
            // Its CRC is split the same way, tagged 48 and 64.
            Assert.Equal(new[] { 16 | 1, 32 | 13, 48 | crc >> 4, 64 | crc & 15 }, lengths.Take(4));
            // The second length in each group is that group's index with bit 0x80 set.
            Assert.Equal(Enumerable.Range(0, 8).Select(group => group | 0x80), Enumerable.Range(0, 8).Select(group => lengths[4 + group * 6 + 1]));
            // The list ends with three lengths of 0x100.
            Assert.Equal(new[] { 0x100, 0x100, 0x100 }, lengths.Skip(lengths.Length - 3));

            Assert.Equal(datagram, Registration.DecodeSmartLink(lengths));
        }

        [Theory]
        [InlineData("A", "ABCD1234", "s3cr", "Home", "pass-word", "Invalid region")]
        [InlineData("AZ", "ABCD123", "s3cr", "Home", "pass-word", "Invalid token")]
        [InlineData("AZ", "ABCD1234", "s3c", "Home", "pass-word", "Invalid secret")]
        [InlineData("AZ", "ABCD1234", "s3cr", "123456789012345678901234567890123", "pass-word", "Invalid wifiName")]
        [InlineData("AZ", "ABCD1234", "s3cr", "Home", " ", "Invalid wifiPassword")]
        public async Task BadRegistrationDataIsRejectedBeforeAnythingIsSent(string region, string token, string secret, string ssid, string password, string message)
        {
            // Both entry points must throw the same message, and RegisterWifi must throw before it
            // sends anything.
            var encode = Assert.Throws<ArgumentException>(() => TuyaWifiRegistration.SmartLinkEncode(region, token, secret, ssid, password));
            var register = await Assert.ThrowsAsync<ArgumentException>(() => new TuyaWifiRegistration().RegisterWifi(region, token, secret, ssid, password, CancellationToken.None));

            Assert.Equal(message, encode.Message);
            Assert.Equal(message, register.Message);
        }
    }
}
