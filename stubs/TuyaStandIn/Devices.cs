// The stand-in's devices: each one that has an address in the data file answers the 3.1 protocol
// on TCP port 6668 of its own loopback address (status queries and control frames), and, while it
// is set up on an account, sends its UDP beacon every two seconds to 127.0.0.1 on the beacon port.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TuyaStandIn
{
    public class Devices
    {
        public const int TcpPort = 6668;
        private readonly State state;
        private readonly int beaconPort;

        public Devices(State state, int beaconPort)
        {
            this.state = state;
            this.beaconPort = beaconPort;
        }

        public void Start()
        {
            foreach (var device in state.Devices.Where(d => d.Ip != null))
            {
                var listener = new TcpListener(IPAddress.Parse(device.Ip), TcpPort);
                listener.Start();
                Console.WriteLine("device {0} listening on {1}:{2}", device.Id, device.Ip, TcpPort);
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                        _ = Task.Run(() => Serve(device, client));
                    }
                });
                _ = Task.Run(() => Beacon(device));
            }
        }

        private void Serve(Device device, TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    (int Command, byte[] Payload)? frame;
                    while ((frame = Protocol.ReadFrame(stream)) != null)
                    {
                        var answer = Answer(device, frame.Value.Command, Encoding.UTF8.GetString(frame.Value.Payload));
                        if (answer != null)
                        {
                            stream.Write(answer);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("device {0}: connection closed: {1}", device.Id, e.Message);
                }
            }
        }

        private byte[] Answer(Device device, int command, string payload)
        {
            lock (state.Lock)
            {
                if (command == Protocol.StatusCommand)
                {
                    var status = new JObject { ["devId"] = device.Id, ["dps"] = device.Info["dps"].DeepClone() };
                    return Protocol.DeviceFrame(Protocol.StatusCommand, Encoding.UTF8.GetBytes(status.ToString(Formatting.None)));
                }
                if (command == Protocol.ControlCommand)
                {
                    var json = Protocol.Decrypt(payload, device.LocalKey, "3.1");
                    if (json == null)
                    {
                        Console.WriteLine("device {0}: control frame does not decrypt", device.Id);
                        return null;
                    }
                    var applied = Apply(device, (JObject)JObject.Parse(json)["dps"]);
                    var changed = new JObject { ["devId"] = device.Id, ["dps"] = applied, ["t"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                    return Protocol.DeviceFrame(Protocol.StateChangedCommand, Encoding.UTF8.GetBytes(Protocol.Encrypt(changed.ToString(Formatting.None), device.LocalKey, "3.1")));
                }
                Console.WriteLine("device {0}: command {1} not answered", device.Id, command);
                return null;
            }
        }

        /// <summary>
        /// Sets the data points that a command names and gives them back; the caller holds the
        /// lock.
        /// </summary>
        public static JObject Apply(Device device, JObject dps)
        {
            var applied = new JObject();
            foreach (var dp in dps ?? new JObject())
            {
                if (dp.Value.Type != JTokenType.Null)
                {
                    device.Info["dps"][dp.Key] = dp.Value;
                    applied[dp.Key] = dp.Value;
                }
            }
            Console.WriteLine("device {0}: dps {1}", device.Id, device.Info["dps"].ToString(Formatting.None));
            return applied;
        }

        private async Task Beacon(Device device)
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(device.Ip), 0)))
            {
                while (true)
                {
                    byte[] beacon = null;
                    lock (state.Lock)
                    {
                        if (device.AccountEmail != null)
                        {
                            var data = new JObject
                            {
                                ["ip"] = device.Ip,
                                ["gwId"] = device.Id,
                                ["active"] = 2,
                                ["encrypt"] = true,
                                ["productKey"] = device.Info["productId"],
                                ["version"] = "3.1",
                            };
                            beacon = Protocol.DeviceFrame(Protocol.BeaconCommand, Encoding.UTF8.GetBytes(data.ToString(Formatting.None)));
                        }
                    }
                    if (beacon != null)
                    {
                        // The beacon goes only to the loopback port, whereas a real device
                        // broadcasts it on its local network.
                        await udp.SendAsync(beacon, beacon.Length, new IPEndPoint(IPAddress.Loopback, beaconPort)).ConfigureAwait(false);
                    }
                    await Task.Delay(2000).ConfigureAwait(false);
                }
            }
        }
    }
}
