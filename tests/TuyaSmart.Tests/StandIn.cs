using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TuyaSmart.Cloud;
using TuyaSmart.Cloud.Config;
using TuyaSmart.Device;
using Xunit;

namespace TuyaSmart.Tests
{
    [CollectionDefinition("StandIn", DisableParallelization = true)]
    public class StandInCollection
    {
    }

    /// <summary>
    /// The stand-in program, started with its sample data on free ports, and what it printed.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public int HttpPort { get; } = FreePort();

        public int BeaconPort { get; } = FreePort();

        public int MqttPort { get; } = FreePort();

        public int LineCount
        {
            get
            {
                lock (lines)
                {
                    return lines.Count;
                }
            }
        }

        public string Endpoint => "http://127.0.0.1:" + HttpPort;

        public StandIn()
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "TuyaStandIn.dll"),
                "--data", Path.Combine(AppContext.BaseDirectory, "sample-data.json"), "--http", HttpPort.ToString(), "--beacon", BeaconPort.ToString(), "--mqtt", MqttPort.ToString() })
            {
                start.ArgumentList.Add(argument);
            }
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) =>
            {
                lock (lines)
                {
                    lines.Add(e.Data ?? "");
                    Monitor.PulseAll(lines);
                }
            };
            process.BeginOutputReadLine();
            WaitForLine("cloud listening");
        }

        /// <summary>
        /// The first line printed, from the given line on, that contains the text, waiting for it
        /// if need be.
        /// </summary>
        public string WaitForLine(string text, int from = 0)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            lock (lines)
            {
                while (true)
                {
                    var line = lines.Skip(from).FirstOrDefault(l => l.Contains(text));
                    if (line != null)
                    {
                        return line;
                    }
                    Assert.True(DateTime.UtcNow < until && !process.HasExited, "the stand-in did not print " + text);
                    Monitor.Wait(lines, 200);
                }
            }
        }

        /// <summary>
        /// Device ids in the sample data: a plug with two switches, a colour light with an update
        /// ready, and a plug without a LAN address.
        /// </summary>
        public const string Plug = "plug00000000000000a1", Bulb = "bulb00000000000000b2", Porch = "plug00000000000000d4";

        public TuyaClient Client(TuyaCredentials credentials)
        {
            var config = new ClientConfig();
            config.SetEndpoint(Endpoint);
            return new TuyaClient(TuyaClient.AccessKeyTypeEnum.Cloud, "testAccessId", "testAccessKey", "us", "testDevice", credentials, config, null);
        }

        /// <summary>
        /// A TuyaDevices of the sample account whose listener hears either the stand-in's beacons or
        /// its MQTT broker.
        /// </summary>
        public TuyaDevices Devices(bool mqtt = false)
        {
            var devices = new TuyaDevices(Client(new TuyaEmailCredentials(1, "user@example.com", "secret")), CancellationToken.None);
            devices.TuyaNetwork.UdpBeaconPort = mqtt ? FreePort() : BeaconPort;
            devices.TuyaNetwork.MqttServer = "127.0.0.1";
            devices.TuyaNetwork.MqttPort = mqtt ? MqttPort : FreePort();
            return devices;
        }

        /// <summary>
        /// The device's data points as the stand-in's cloud tells them.
        /// </summary>
        public static async Task<JToken> Dps(TuyaDevices devices, string id)
        {
            return JObject.Parse((await devices.TuyaClient.GetDeviceData(id)).GetRawJson())["result"]["dps"];
        }

        /// <summary>
        /// Logs in and syncs from the cloud's device list, in which one data point of the device
        /// is set to true, so that the local copy differs from the device there.
        /// </summary>
        public static async Task SyncWithOneDataPointTrue(TuyaDevices devices, string id, string dataPoint)
        {
            await devices.TuyaClient.UserLogin();
            var list = JObject.Parse((await devices.TuyaClient.GetDeviceList()).GetRawJson())["result"];
            list["devices"].Single(d => (string)d["devId"] == id)["dps"][dataPoint] = true;
            Assert.True((await devices.SyncDevices(list.ToString())).Item1);
        }

        /// <summary>
        /// Waits until the condition holds, for at most the given number of seconds.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                await Task.Delay(100);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
    }
}
