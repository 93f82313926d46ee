// TuyaStandIn: a plain stand-in for Tuya's cloud, its MQTT broker and its devices, so that the
// TuyaSmart library can be run and tested on one machine. Its own code, written from what the
// library sends and reads; it does not reference the library. What it leaves out: it checks no
// request signature and no MQTT login, keeps all its state in memory in this one process, answers
// only the calls that the library makes, and plays each device plainly.
//
//   dotnet run --project stubs/TuyaStandIn -- --data stubs/TuyaStandIn/sample-data.json --http 8080 --mqtt 1883
//
// --data          the JSON data file: accounts, devices and the country list (see sample-data.json)
// --http          the port of the cloud's /api.json and /gw.json
// --mqtt          the port of the MQTT broker (no broker without it)
// --host          the address that the cloud and the broker listen on (default 127.0.0.1)
// --beacon        the UDP port that the devices send their beacons to on 127.0.0.1 (default 6666)
// --registration  "on": listen for devices being set up on Wi-Fi, on all addresses, which only a
//                 try in network namespaces of its own should do (see the README)
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TuyaStandIn
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }
            if (!options.ContainsKey("data") || !options.ContainsKey("http"))
            {
                Console.Error.WriteLine("usage: TuyaStandIn --data FILE --http PORT");
                Environment.Exit(2);
            }

            var state = State.Load(File.ReadAllText(options["data"]));
            var host = options.GetValueOrDefault("host", "127.0.0.1");
            var cloud = new Cloud(state, host, int.Parse(options["http"]));
            cloud.Start();
            Console.WriteLine("cloud listening on {0}", cloud.Address);
            if (options.ContainsKey("mqtt"))
            {
                await new Broker(state, host, int.Parse(options["mqtt"])).StartAsync().ConfigureAwait(false);
                Console.WriteLine("mqtt broker listening on {0}:{1}", host, options["mqtt"]);
            }
            new Devices(state, int.Parse(options.GetValueOrDefault("beacon", "6666"))).Start();
            if (options.GetValueOrDefault("registration") == "on")
            {
                new Registration(state).Start();
            }

            await Task.Delay(Timeout.Infinite).ConfigureAwait(false);
        }
    }
}
