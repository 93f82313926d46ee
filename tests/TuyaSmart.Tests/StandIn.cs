using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TuyaSmart.Cloud.Config;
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

        public string Endpoint => "http://127.0.0.1:" + HttpPort;

        public StandIn()
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "TuyaStandIn.dll"),
                "--data", Path.Combine(AppContext.BaseDirectory, "sample-data.json"), "--http", HttpPort.ToString() })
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
        /// The first line printed that contains the text, waiting for it if need be.
        /// </summary>
        public string WaitForLine(string text)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            lock (lines)
            {
                while (true)
                {
                    var line = lines.FirstOrDefault(l => l.Contains(text));
                    if (line != null)
                    {
                        return line;
                    }
                    Assert.True(DateTime.UtcNow < until && !process.HasExited, "the stand-in did not print " + text);
                    Monitor.Wait(lines, 200);
                }
            }
        }

        public TuyaClient Client(TuyaCredentials credentials)
        {
            var config = new ClientConfig();
            config.SetEndpoint(Endpoint);
            return new TuyaClient(TuyaClient.AccessKeyTypeEnum.Cloud, "testAccessId", "testAccessKey", "us", "testDevice", credentials, config, null);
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
            process.Dispose();
        }
    }
}
