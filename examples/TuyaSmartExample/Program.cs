// TuyaSmartExample: logs in to an e-mail account, follows its devices (cloud sync, LAN beacons and
// the MQTT channel), prints their changes, and sets one data point.
//
//   TuyaSmartExample [options] EMAIL PASSWORD [DEVICE-ID INDEX VALUE]
//
// --endpoint URL       the cloud to use instead of Tuya's, such as http://127.0.0.1:8080
// --mqtt-server HOST   the MQTT broker to use instead of Tuya's
// --mqtt-port PORT     its port (default 1883)
// --country CODE       the account's country code (default 1)
// --access-id ID, --access-key KEY   the app's keys for Tuya's cloud
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TuyaSmart;
using TuyaSmart.Cloud;
using TuyaSmart.Cloud.Config;
using TuyaSmart.Device;
using TuyaSmart.Device.DataPoints;

namespace TuyaSmartExample
{
    public static class Program
    {
        /// <summary>
        /// Main returns 2 for a wrong argument count, 1 for a failed login or an unknown device or
        /// data point, and 0 otherwise, which includes the case where the device never connected in
        /// time.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var arguments = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // An argument starting with "--" takes the next argument as its value, so
                // "--country 49" stores options["country"] = "49". A repeated option keeps its
                // last value. A "--name" given as the last argument has no value, so it is kept as
                // a positional argument.
                if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
                {
                    options[args[i].Substring(2)] = args[++i];
                }
                else
                {
                    arguments.Add(args[i]);
                }
            }
            // Only two positional arguments (e-mail, password) or five (plus device id, data point
            // index, value) are accepted. Three or four arguments print the usage text instead.
            if (arguments.Count != 2 && arguments.Count != 5)
            {
                Console.Error.WriteLine("usage: TuyaSmartExample [--endpoint URL] [--mqtt-server HOST] [--mqtt-port PORT] [--country CODE] [--access-id ID] [--access-key KEY] EMAIL PASSWORD [DEVICE-ID INDEX VALUE]");
                return 2;
            }

            var config = new ClientConfig();
            if (options.TryGetValue("endpoint", out var endpoint))
            {
                config.SetEndpoint(endpoint);
            }
            // int.Parse throws on a country code that is not a number rather than printing the
            // usage text. The client is built with the region taken from these credentials.
            var credentials = new TuyaEmailCredentials(int.Parse(options.GetValueOrDefault("country", "1")), arguments[0], arguments[1]);
            using var client = new TuyaClient(TuyaClient.AccessKeyTypeEnum.Cloud, options.GetValueOrDefault("access-id", "exampleAccessId"),
                options.GetValueOrDefault("access-key", "exampleAccessKey"), credentials.Region, "TuyaSmartExample", credentials, config, null);

            // The device list is built only after a successful login. On failure, the response's
            // error code and message are printed.
            var login = await client.UserLogin().ConfigureAwait(false);
            if (!login.IsSuccessful())
            {
                Console.Error.WriteLine("login failed: {0} {1}", login.GetErrorCode(), login.GetErrorMsg());
                return 1;
            }

            using var devices = new TuyaDevices(client, CancellationToken.None);
            // --mqtt-port is read only together with --mqtt-server and defaults to 1883. Given
            // alone, it has no effect.
            if (options.TryGetValue("mqtt-server", out var mqttServer))
            {
                devices.TuyaNetwork.MqttServer = mqttServer;
                devices.TuyaNetwork.MqttPort = int.Parse(options.GetValueOrDefault("mqtt-port", "1883"));
            }
            // The handlers are attached before the first SyncDevices call, so events raised during
            // that call reach them. Item1 of the sync event adds ", list changed" when it is true.
            devices.DevicesSynchronized += (s, e) =>
                Console.WriteLine("synchronized: {0} device(s){1}", devices.GetDeviceCount(), e.Item1 ? ", list changed" : "");
            devices.DeviceChangedEvent += (s, changes) =>
                Console.WriteLine("{0} changed: {1}", ((TuyaDevice)s).Name, string.Join(", ", changes.Select(c => "dp " + c.Item1 + " = " + c.Item2)));
            devices.DeviceConnectionChangedEvent += (s, connected) =>
                Console.WriteLine("{0} {1}", ((TuyaDevice)s).Name, connected ? "connected" : "not connected");

            // The LAN listener is started only after the first synchronization has finished.
            await devices.SyncDevices().ConfigureAwait(false);
            devices.TuyaNetwork.StartListener();

            if (arguments.Count == 5)
            {
                var device = devices.GetDeviceById(arguments[2]);
                // When the device is null, the && stops evaluation, so TryGetDataPoint is never
                // called on a missing device. A non-numeric INDEX throws from int.Parse.
                if (device == null || !device.TuyaDeviceDataPoints.TryGetDataPoint(int.Parse(arguments[3]), out var dataPoint))
                {
                    Console.Error.WriteLine("no such device or data point");
                    return 1;
                }
                // Polls every 100 ms for at most 300 rounds, which is about 30 seconds. If the
                // device is still not connected after that, the value is applied anyway, and the
                // printed result shows whether it was sent.
                for (int wait = 0; wait < 300 && !device.IsConnected; wait++)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                }
                // The value is passed on as the raw command-line string. Applying with Changed
                // hands over data points that have a new value, and the call returns whether
                // anything was sent and how many data points it covered.
                dataPoint.NewValue = arguments[4];
                var (sent, count) = await device.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.Changed).ConfigureAwait(false);
                Console.WriteLine("applied to {0}: sent={1}, {2} data point(s)", device.Name, sent, count);
            }

            // Leaves time for the devices' answers and pushes to come in.
            await Task.Delay(5000).ConfigureAwait(false);
            // Each device is printed as code=current value for all of its data points, except
            // those of type Command.
            foreach (var id in devices.GetDeviceIds())
            {
                var device = devices.GetDeviceById(id);
                Console.WriteLine("{0}: {1}", device.Name, string.Join(", ", device.TuyaDeviceDataPoints
                    .Where(dp => dp.DataPointType != TuyaDeviceDataPointTypeEnum.Command)
                    .Select(dp => dp.Code + "=" + dp.CurrentValue)));
            }
            return 0;
        }
    }
}
