/*
 * Sends Wi-Fi credentials and a 14-character region+token+secret value to unconfigured devices on
 * the local network, in one of two ways. RegisterWifi builds a single JSON packet and broadcasts
 * it through SendUdp. RegisterSmartLink instead encodes the data with SmartLinkEncode into a
 * sequence of integers. TuyaWifiBroadcast.BroadcastSmartLink then sends one zero-filled UDP
 * broadcast per integer, using the integer as the payload length, so the information travels in
 * packet sizes rather than contents. GetUdpClients supplies one broadcast-enabled client per local
 * IPv4 address for both paths, and RegistrationLogLine receives their progress and error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HomeSeerShared.Util;
using Newtonsoft.Json;

namespace TuyaSmart.Device
{
    public class TuyaWifiRegistration
    {
        /// <summary>
        /// Raised with a null sender. It is passed down to the static broadcast helpers, which log
        /// interface discovery and send errors through it.
        /// </summary>
        public event EventHandler<string> RegistrationLogLine;

        /// <summary>
        /// Local port the SmartLink clients bind to; the SmartLink packets themselves go to a fixed
        /// broadcast port set in BroadcastSmartLink.
        /// </summary>
        public int UdpSmartLinkConfigurationPort { get; private set; } = 4560;

        /// <summary>
        /// SendUdp uses this both as the local bind port and as the broadcast destination port.
        /// </summary>
        public int UdpWifiConfigurationPort { get; private set; } = 6669;

        public async Task<bool> RegisterWifi(
        string region,
        string token,
        string secret,
        string wifiName,
        string wifiPassword,
        CancellationToken cancellationToken)
        {
            // These checks run before the try block, so bad input throws ArgumentException instead
            // of returning false. Lengths count characters: region 2, token 8, secret 4, wifiName
            // up to 32, wifiPassword up to 64.
            if (string.IsNullOrWhiteSpace(region) || region.Length != 2)
            {
                throw new ArgumentException("Invalid region");
            }
            if (string.IsNullOrWhiteSpace(token) || token.Length != 8)
            {
                throw new ArgumentException("Invalid token");
            }
            if (string.IsNullOrWhiteSpace(secret) || secret.Length != 4)
            {
                throw new ArgumentException("Invalid secret");
            }
            if (string.IsNullOrWhiteSpace(wifiName) || wifiName.Length > 32)
            {
                throw new ArgumentException("Invalid wifiName");
            }
            if (string.IsNullOrWhiteSpace(wifiPassword) || wifiPassword.Length > 64)
            {
                throw new ArgumentException("Invalid wifiPassword");
            }

            // The three identity parts are joined into one value of 2 + 8 + 4 = 14 characters.
            Dictionary<string, object> tuyaDict = new Dictionary<string, object>
            {
                ["token"] = region + token + secret,
                ["passwd"] = wifiPassword,
                ["ssid"] = wifiName,
            };

            string json = JsonConvert.SerializeObject(tuyaDict);
            var dataPayload = TuyaNetwork.CreateUnencryptedPayload(json);
            var buffer = TuyaNetwork.ConstructBuffer(dataPayload, TuyaDeviceCommand.UdpRegisterWifi);
            try
            {
                // Send failures surface as the last exception from SendUdp and become false here;
                // because expectResponse is false, SendUdp never waits for a reply.
                await SendUdp(buffer, false, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private async Task<byte[]> SendUdp(byte[] data, bool expectResponse, CancellationToken cancellationToken)
        {
            // Two passes run unless cancelled, and a successful pass does not end the loop early.
            // The packet is therefore normally broadcast twice on every interface, one second
            // apart.
            int tries = 2;
            Exception lastException = null;
            while (!cancellationToken.IsCancellationRequested && (tries-- > 0))
            {
                try
                {
                    using (var udpClients = TuyaWifiBroadcast.GetUdpClients(UdpWifiConfigurationPort, RegistrationLogLine))
                    {
                        foreach (var udpClient in udpClients)
                        {
                            if (cancellationToken.IsCancellationRequested)
                                break;
                            try
                            {
                                var broadcastEndpoint = new IPEndPoint(IPAddress.Broadcast, UdpWifiConfigurationPort);
                                await udpClient.SendAsync(data, data.Length, broadcastEndpoint).ConfigureAwait(false);
                            }
                            catch (Exception ioe) when (ioe is IOException || ioe is SocketException)
                            {
                                // A failure on one interface is recorded and the remaining
                                // interfaces are still tried; only the last failure seen across
                                // both passes is rethrown.
                                lastException = ioe;
                            }
                        }
                    }
                }
                catch (IOException ioe)
                {
                    lastException = ioe;
                }
                // This delay ignores the token, so cancellation can take effect up to one second
                // late.
                await Task.Delay(1000).ConfigureAwait(false);
            }
            if (lastException != null)
            {
                throw lastException;
            }
            // No receive is ever attempted, so a caller asking for a response always gets an
            // IOException when no send failed.
            if (expectResponse)
            {
                throw new IOException("No data received");
            }
            return null;
        }

        // Returns total broadcast attempts, or 0 when cancelled or failed
        public async Task<int> RegisterSmartLink(
        string region,
        string token,
        string secret,
        string wifiName,
        string wifiPassword,
        CancellationToken cancellationToken)
        {
            // Validation happens inside SmartLinkEncode, so invalid arguments throw
            // ArgumentException before any socket is opened.
            var encodedBuffer = SmartLinkEncode(region, token, secret, wifiName, wifiPassword);
            return await TuyaWifiBroadcast.BroadcastSmartLink(encodedBuffer, UdpSmartLinkConfigurationPort, cancellationToken, RegistrationLogLine).ConfigureAwait(false);
        }

        public static int[] SmartLinkEncode(
        string region,
        string token,
        string secret,
        string wifiName,
        string wifiPassword)
        {
            if (string.IsNullOrWhiteSpace(region) || region.Length != 2)
            {
                throw new ArgumentException("Invalid region");
            }
            if (string.IsNullOrWhiteSpace(token) || token.Length != 8)
            {
                throw new ArgumentException("Invalid token");
            }
            if (string.IsNullOrWhiteSpace(secret) || secret.Length != 4)
            {
                throw new ArgumentException("Invalid secret");
            }
            if (string.IsNullOrWhiteSpace(wifiName) || wifiName.Length > 32)
            {
                throw new ArgumentException("Invalid wifiName");
            }
            if (string.IsNullOrWhiteSpace(wifiPassword) || wifiPassword.Length > 64)
            {
                throw new ArgumentException("Invalid wifiPassword");
            }

            byte[] wifiPasswordBytes = Encoding.UTF8.GetBytes(wifiPassword);
            byte[] productuuidBytes = Encoding.UTF8.GetBytes(region + token + secret);
            byte[] wifiNameBytes = Encoding.UTF8.GetBytes(wifiName);

            // Layout: password length byte, password bytes, identity length byte, identity bytes,
            // then the SSID bytes with no length prefix, so the SSID length is implied by the
            // total. For example, password "abc", a 14-byte identity and SSID "home" give 1 + 3 +
            // 1 + 14 + 4 = 23 bytes.
            byte[] datagram = new byte[
                    1 + wifiPasswordBytes.Length			// wifiPassword length and content
                    + 1 + productuuidBytes.Length			// productUuid length and content
                    + wifiNameBytes.Length];				// wifiName is last and not prefixed with length

            // set the datagram we will SmartLink encode
            int idx = 0;
            datagram[idx++] = (byte)wifiPasswordBytes.Length;
            Buffer.BlockCopy(wifiPasswordBytes, 0, datagram, idx, wifiPasswordBytes.Length);
            idx += wifiPasswordBytes.Length;
            datagram[idx++] = (byte)productuuidBytes.Length;
            Buffer.BlockCopy(productuuidBytes, 0, datagram, idx, productuuidBytes.Length);
            idx += productuuidBytes.Length;
            Buffer.BlockCopy(wifiNameBytes, 0, datagram, idx, wifiNameBytes.Length);
            idx += wifiNameBytes.Length;
            if (idx != datagram.Length)
            {
                // never should occur
                return null;
            }

            // The datagram is padded to a multiple of four, and each four bytes become six output
            // values after a four-value header. For 23 bytes that means 24 padded bytes, 6 groups
            // and 4 + 24 + 12 = 40 values.
            int smartLinkEncodedBytesCount = (int)Rounder(datagram.Length, 4);
            int[] smartLinkEncodedBuffer = new int[
                4 + smartLinkEncodedBytesCount + (smartLinkEncodedBytesCount / 4) * 2];

            // CRC of the variable-length fields
            int totalVariableFieldLength = (wifiPasswordBytes.Length + productuuidBytes.Length + wifiNameBytes.Length + 2) % 256;

            // totalVariableFieldLength equals the datagram length, because the 2 counts the two
            // length bytes, and it is kept mod 256 to fit one byte; it is 23 in the example.
            byte totalVariableFieldCrc = CalculateTuyaCrc8(new byte[] { (byte)totalVariableFieldLength }, 1);
            // The header splits the length and its CRC into high and low nibbles, each OR'd with a
            // different tag (16, 32, 48, 64). Length 23 gives 1|16 = 17 and 7|32 = 39.
            smartLinkEncodedBuffer[0] = (totalVariableFieldLength / 16) | 16;
            smartLinkEncodedBuffer[1] = (totalVariableFieldLength % 16) | 32;
            smartLinkEncodedBuffer[2] = (totalVariableFieldCrc / 16) | 48;
            smartLinkEncodedBuffer[3] = (totalVariableFieldCrc % 16) | 64;

            int index = 4;
            int offsetByte = 0; // used for arranging the packets of datagram
            for (int i = 0; i < smartLinkEncodedBytesCount; i += 4, index += 6)
            {
                // CRC of the 4 bytes datagram payload (including the sequence number)
                byte[] buffer = new byte[5];
                // Each group carries a running sequence number 0, 1, 2, ... that is included in
                // the group's CRC. Positions past the datagram end read as zero: group 5 of the
                // 23-byte example takes bytes 20 to 22 plus one zero.
                buffer[0] = (byte)offsetByte++;
                buffer[1] = i < datagram.Length ? datagram[i] : (byte)0;
                buffer[2] = i + 1 < datagram.Length ? datagram[i + 1] : (byte)0;
                buffer[3] = i + 2 < datagram.Length ? datagram[i + 2] : (byte)0;
                buffer[4] = i + 3 < datagram.Length ? datagram[i + 3] : (byte)0;
                byte crc4Bytes = CalculateTuyaCrc8(buffer, 5);
                // The CRC and sequence number keep 7 bits and get 0x80 set, giving 128..255, while
                // data bytes get 0x100 set, giving 256..511. The two kinds never share a value,
                // and all stay within the 1024-byte ZERO_BUFFER they are sent from.
                smartLinkEncodedBuffer[index + 0] = (crc4Bytes % 0x80) | 0x80;
                smartLinkEncodedBuffer[index + 1] = (buffer[0] % 0x80) | 0x80; // sequence number, CRC only of first byte
                smartLinkEncodedBuffer[index + 2] = (buffer[1] % 0x100) | 0x100;
                smartLinkEncodedBuffer[index + 3] = (buffer[2] % 0x100) | 0x100;
                smartLinkEncodedBuffer[index + 4] = (buffer[3] % 0x100) | 0x100;
                smartLinkEncodedBuffer[index + 5] = (buffer[4] % 0x100) | 0x100;
            }

            return smartLinkEncodedBuffer;
        }

        private static double Rounder(double x, double g = 4)
        {
            // Rounds x up to the next multiple of g: 23 becomes 24, 24 stays 24 and 0 stays 0.
            return Math.Ceiling(x / g) * g;
        }

        private static byte CalculateTuyaCrc8(byte[] p, int len)
        {
            byte crc = 0;
            for (int i = 0; i < len; ++i)
            {
                // Each input byte is XORed into the running value, and the result goes through the
                // per-byte bit loop; only the first len bytes are read.
                crc = (byte)calcrc_1byte(crc ^ p[i]);
            }
            return crc;
        }

        private static int calcrc_1byte(int abyte)
        {
            int crc_1byte;
            int i;
            crc_1byte = 0;
            for (i = 0; i < 8; ++i)
            {
                // Bits are taken low bit first. When the bit differs from the low bit of the
                // running value, 0x18 is XORed in before the right shift and the top bit is then
                // set. An input of 0 keeps every step at 0, so the CRC of all-zero bytes is 0.
                if (((crc_1byte ^ abyte) & 1) > 0)
                {
                    crc_1byte ^= 0x18;
                    crc_1byte >>= 1;
                    crc_1byte |= 0x80;
                }
                else
                {
                    crc_1byte >>= 1;
                }
                abyte >>= 1;
            }
            return crc_1byte;
        }
    }

    public static class TuyaWifiBroadcast
    {
        /// <summary>
        /// Every byte is zero, so only the count passed to SendAsync carries meaning, and counts
        /// must not exceed these 1024 bytes.
        /// </summary>
        private static readonly byte[] ZERO_BUFFER = new byte[1024];

        public static async Task<int> BroadcastSmartLink(int[] encodedBuffer, int port, CancellationToken cancellationToken, EventHandler<string> RegistrationLogLine)
        {
            try
            {
                using (var udpClients = GetUdpClients(port, RegistrationLogLine))
                {
                    int totalAttempts = 0;
                    var startTime = DateTime.UtcNow;
                    // one and a half minute should be enough time
                    int timeoutSeconds = 90;
                    // The 90-second limit is checked only between full passes over all interfaces.
                    // Each interface's turn includes the preamble, 30 rounds and a 2-second pause,
                    // so the loop can run well past the limit.
                    while (!cancellationToken.IsCancellationRequested && (Math.Abs((DateTime.UtcNow - startTime).TotalSeconds) < timeoutSeconds))
                    {
                        foreach (var udpClient in udpClients)
                        {
                            try
                            {
                                if (cancellationToken.IsCancellationRequested)
                                    break;
                                uint attemptCount = 0;
                                int delayMs = 10;
                                var target = new IPEndPoint(IPAddress.Broadcast, 30011);

                                if (!cancellationToken.IsCancellationRequested)
                                    RegistrationLogLine?.Invoke(null, "Broadcasting SmartLink initializtion packets");

                                await SendSmartLinkStart(udpClient, target, cancellationToken).ConfigureAwait(false);

								if (cancellationToken.IsCancellationRequested)
									break;

								if (!cancellationToken.IsCancellationRequested)
                                    RegistrationLogLine?.Invoke(null, "Broadcasting SmartLink wifi information");

                                // delayMs starts at 10 and grows by 3 after each round. When it
                                // exceeds 30 at the start of a round it resets to 4, so rounds use
                                // 10, 13, ..., 28, then 4, 7, ..., 28 again.
                                for (int k = 0; k < 30 && !cancellationToken.IsCancellationRequested; k++)
                                {
                                    if (delayMs < 4 || delayMs > 30)
                                    {
                                        delayMs = 4;
                                    }
                                    for (int encodedByteIndex = 0; encodedByteIndex < encodedBuffer.Length && !cancellationToken.IsCancellationRequested; encodedByteIndex++)
                                    {
                                        await udpClient.SendAsync(ZERO_BUFFER, encodedBuffer[encodedByteIndex], target).ConfigureAwait(false);
                                        await Task.Delay(delayMs).ConfigureAwait(false);
										if (cancellationToken.IsCancellationRequested)
											break;
                                    }
                                    // attemptCount counts complete rounds over the encoded buffer,
                                    // up to 30 per interface per pass, and feeds the returned
                                    // total.
                                    attemptCount++;
									if (!cancellationToken.IsCancellationRequested)
										await Task.Delay(200).ConfigureAwait(false);
                                    delayMs += 3;
                                }

								if (!cancellationToken.IsCancellationRequested)
                                    await Task.Delay(2000).ConfigureAwait(false);

								totalAttempts += (int)attemptCount;
                            }
                            catch (Exception ioe) when (ioe is IOException || ioe is SocketException)
                            {
                                RegistrationLogLine?.Invoke(null, "RegisterSmartLink IOException: " + ioe);
                            }
                        }
                    }
                    // Cancellation at any point yields 0, even when rounds were already sent.
                    return cancellationToken.IsCancellationRequested ? 0 : totalAttempts;
                }
            }
            catch (TaskCanceledException)
            {
                // Reached when the token-aware delay in SendSmartLinkStart is cancelled; that
                // exception escapes the per-interface catch, which only takes IO and socket
                // errors.
                return 0;
            }
            catch (Exception e)
            {
                // Other failures, such as errors while enumerating interfaces, are logged and also
                // reported as 0.
                RegistrationLogLine?.Invoke(null, "RegisterSmartLink exception: " + e);
                return 0;
            }
        }

        private static async Task SendSmartLinkStart(UdpClient udpClient, IPEndPoint target, CancellationToken cancellationToken)
        {
            // Sends 144 bursts of four zero-filled packets with lengths 1, 3, 6 and 10, pausing 33
            // to 40 ms between bursts as i % 8 cycles.
            for (int i = 0; i < 36 * 4 && !cancellationToken.IsCancellationRequested; i++)
            {
                await udpClient.SendAsync(ZERO_BUFFER, 1, target).ConfigureAwait(false);
                await udpClient.SendAsync(ZERO_BUFFER, 3, target).ConfigureAwait(false);
                await udpClient.SendAsync(ZERO_BUFFER, 6, target).ConfigureAwait(false);
                await udpClient.SendAsync(ZERO_BUFFER, 10, target).ConfigureAwait(false);
                await Task.Delay((i % 8) + 33, cancellationToken).ConfigureAwait(false);
            }
        }

        internal static DisposableList<UdpClient> GetUdpClients(int port, EventHandler<string> RegistrationLogLine)
        {
            // Returns one client per IPv4 unicast address on interfaces that are up, support
            // multicast and are not loopback. The list can be empty, and the caller owns it and
            // must dispose it.
            var retVal = new DisposableList<UdpClient>();
            foreach (NetworkInterface nextInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nextInterface.OperationalStatus == OperationalStatus.Up
                    && nextInterface.SupportsMulticast
                    && nextInterface.GetIPProperties().GetIPv4Properties() != null)
                {
                    int interfaceIndex = nextInterface.GetIPProperties().GetIPv4Properties().Index;
                    if (NetworkInterface.LoopbackInterfaceIndex != interfaceIndex)
                    {
                        foreach (var unicastAddress in nextInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                try
                                {
                                    // Each client is bound to one local address and the given
                                    // port. A bind failure, such as the port already being in use,
                                    // is written to the console and that address is skipped.
                                    var udpClient = new UdpClient(new IPEndPoint(unicastAddress.Address.Address, port));
                                    udpClient.EnableBroadcast = true;
                                    udpClient.Client.SendTimeout = 2 * 1000; /* 2 second timeout on send */
                                    udpClient.Client.ReceiveTimeout = 2 * 1000; /* 2 second timeout on receive */
                                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                                    udpClient.Ttl = 16;
                                    retVal.Add(udpClient);
                                    RegistrationLogLine?.Invoke(null, "Found interface for broadcast: " + unicastAddress.Address);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("GetUdpClients exception:" + e);
                                }
                            }
                        }
                    }
                }
            }
            return retVal;
        }
    }
}
