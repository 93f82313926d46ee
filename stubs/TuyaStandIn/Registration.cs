// A device waiting to be set up on Wi-Fi: it hears the access-point frame on UDP 6669 and the
// SmartLink packets on UDP 30011, on all addresses, prints the Wi-Fi name, password and token it
// gets, and when the token is one that tuya.m.device.token.create gave, puts the first device of the
// data file that is not set up yet onto the account that asked for the token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TuyaStandIn
{
    public class Registration
    {
        public const int AccessPointPort = 6669;
        public const int SmartLinkPort = 30011;
        private readonly State state;
        private readonly HashSet<string> heard = new HashSet<string>();

        public Registration(State state)
        {
            this.state = state;
        }

        public void Start()
        {
            _ = Task.Run(() => Listen(AccessPointPort, AccessPoint));
            _ = Task.Run(() => Listen(SmartLinkPort, new SmartLink(this).Add));
            Console.WriteLine("registration listening on UDP {0} and {1}", AccessPointPort, SmartLinkPort);
        }

        private static async Task Listen(int port, Action<byte[]> received)
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port)))
            {
                while (true)
                {
                    received((await udp.ReceiveAsync().ConfigureAwait(false)).Buffer);
                }
            }
        }

        private void AccessPoint(byte[] packet)
        {
            try
            {
                var frame = Protocol.ReadFrame(new MemoryStream(packet));
                if (frame?.Command == 1)
                {
                    var json = JObject.Parse(Encoding.UTF8.GetString(frame.Value.Payload));
                    Heard("access-point", (string)json["ssid"], (string)json["passwd"], (string)json["token"]);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("access-point packet not understood: {0}", e.Message);
            }
        }

        private void Heard(string mode, string ssid, string password, string token)
        {
            lock (state.Lock)
            {
                if (!heard.Add(mode + ssid + password + token))
                {
                    return;
                }
                Console.WriteLine("{0}: ssid={1} password={2} token={3}", mode, ssid, password, token);
                // The token is the region (2 characters), the cloud's token (8) and its secret (4).
                var cloudToken = token.Length == 14 ? token.Substring(2, 8) : null;
                if (cloudToken == null || !state.DeviceTokens.TryGetValue(cloudToken, out var account))
                {
                    Console.WriteLine("{0}: token not given by this cloud", mode);
                    return;
                }
                var device = state.Devices.FirstOrDefault(d => d.AccountEmail == null);
                if (device != null)
                {
                    device.AccountEmail = account.Email;
                    device.RegistrationToken = cloudToken;
                    Console.WriteLine("device {0} registered on {1}", device.Id, account.Email);
                }
            }
        }

        /// <summary>
        /// CRC-8/MAXIM (reflected polynomial 0x8C, starting at 0), which SmartLink packets carry.
        /// </summary>
        public static byte Crc8(params byte[] bytes)
        {
            byte crc = 0;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (byte)((crc & 1) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// The bytes that a run of SmartLink packet lengths carries, or null when it holds no whole,
        /// checked run yet. A run is four header lengths (16.., 32.., 48.., 64.. holding the byte
        /// count and its CRC in nibbles), then six lengths for each four bytes: their CRC and
        /// sequence number (128..255) and the four bytes (256..511).
        /// </summary>
        public static byte[] DecodeSmartLink(IReadOnlyList<int> lengths)
        {
            for (int start = 0; start + 4 <= lengths.Count; start++)
            {
                var header = lengths.Skip(start).Take(4).ToArray();
                if (Enumerable.Range(0, 4).Any(i => (header[i] & ~15) != 16 * (i + 1)))
                {
                    continue;
                }
                var count = (header[0] & 15) << 4 | (header[1] & 15);
                if (Crc8((byte)count) != ((header[2] & 15) << 4 | (header[3] & 15)))
                {
                    continue;
                }
                var groups = (count + 3) / 4;
                if (start + 4 + groups * 6 > lengths.Count)
                {
                    return null;
                }
                var data = new byte[groups * 4];
                var checks = true;
                for (int group = 0; group < groups && checks; group++)
                {
                    var at = start + 4 + group * 6;
                    var bytes = lengths.Skip(at + 2).Take(4).ToArray();
                    checks = lengths[at] >= 0x80 && lengths[at] < 0x100 && lengths[at + 1] == (group | 0x80)
                        && bytes.All(b => b >= 0x100 && b < 0x200)
                        && (Crc8(new[] { (byte)group }.Concat(bytes.Select(b => (byte)b)).ToArray()) & 0x7F) == (lengths[at] & 0x7F);
                    Array.Copy(bytes.Select(b => (byte)b).ToArray(), 0, data, group * 4, 4);
                }
                if (checks)
                {
                    return data.Take(count).ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// Collects SmartLink packet lengths and reads the password, token and Wi-Fi name from
        /// each whole run: a length-prefixed password, a length-prefixed token, then the name.
        /// </summary>
        private class SmartLink
        {
            private readonly Registration registration;
            private readonly List<int> lengths = new List<int>();

            public SmartLink(Registration registration)
            {
                this.registration = registration;
            }

            public void Add(byte[] packet)
            {
                lengths.Add(packet.Length);
                var data = DecodeSmartLink(lengths);
                if (data == null)
                {
                    if (lengths.Count > 4096)
                    {
                        lengths.RemoveRange(0, lengths.Count - 1024);
                    }
                    return;
                }
                lengths.Clear();
                try
                {
                    var password = Encoding.UTF8.GetString(data, 1, data[0]);
                    var tokenAt = 1 + data[0];
                    var token = Encoding.UTF8.GetString(data, tokenAt + 1, data[tokenAt]);
                    var ssidAt = tokenAt + 1 + data[tokenAt];
                    registration.Heard("smartlink", Encoding.UTF8.GetString(data, ssidAt, data.Length - ssidAt), password, token);
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine("smartlink data not understood: {0}", e.Message);
                }
            }
        }
    }
}
