/*
 * Runs TuyaDevices against the StandIn process's cloud and UDP beacons on loopback to check device
 * discovery and control over TCP. The class fixture starts one StandIn for the class, and the
 * "StandIn" collection keeps the classes that share it from running in parallel. Each test builds
 * its own TuyaDevices and disposes of it. Connect syncs from the cloud, starts the listener, and
 * then polls until the device is connected and its TCP client is verified. Only after that can
 * data points be applied over TCP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TuyaSmart.Device;
using TuyaSmart.Device.DataPoints;
using Xunit;

namespace TuyaSmart.Tests
{
    [Collection("StandIn")]
    public class LanTests : IClassFixture<StandIn>
    {
        private readonly StandIn standIn;

        public LanTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Syncs from the cloud, then waits until the beacon has given the device its address and
        /// its TCP status has come in.
        /// </summary>
        private static async Task<TuyaDevice> Connect(TuyaDevices devices, string id)
        {
            // SyncDevices returns a tuple whose Item1 reports success.
            Assert.True((await devices.SyncDevices()).Item1);
            devices.TuyaNetwork.StartListener();
            var device = devices.GetDeviceById(id);
            await StandIn.Until(() => device.IsConnected && device.tcpClient.DeviceVerified);
            return device;
        }

        [Fact]
        public async Task BeaconGivesAKnownDeviceItsAddressAndItsTcpStatusComesIn()
        {
            using var devices = standIn.Devices();
            // The cloud copy says point 1 is true while the device reports false, so the device's
            // own status shows up as a change event.
            await StandIn.SyncWithOneDataPointTrue(devices, StandIn.Plug, "1");
            var plug = devices.GetDeviceById(StandIn.Plug);
            // No address exists until a beacon arrives, so nothing is connected before the
            // listener starts.
            Assert.Null(plug.IpAddress);
            Assert.False(plug.IsConnected);

            var changes = new List<Tuple<int, object, object>>();
            var connections = new List<bool>();
            // Events are raised off the test thread, so both lists are guarded with lock and read
            // under the same lock.
            devices.DeviceChangedEvent += (s, e) => { lock (changes) changes.AddRange(e); };
            devices.DeviceConnectionChangedEvent += (s, e) => { lock (connections) connections.Add(e); };
            devices.TuyaNetwork.StartListener();

            await StandIn.Until(() => { lock (changes) return changes.Any(c => c.Item1 == 1 && false.Equals(c.Item2)); });
            // The address comes from the beacon, so it is known once the status change has
            // arrived.
            Assert.Equal("127.0.0.2", plug.IpAddress);
            Assert.True(plug.IsConnected);
            await StandIn.Until(() => { lock (connections) return connections.Contains(true); });
            Assert.True(await plug.SendHeartbeat());
        }

        [Fact]
        public async Task DataPointsAppliedOverTcpChangeTheDevice()
        {
            using var devices = standIn.Devices();
            var plug = await Connect(devices, StandIn.Plug);
            var points = plug.TuyaDeviceDataPoints;

            // Point 9 accepts 60, but point 19 refuses 5 without an exception, which leaves its
            // NewValue null.
            points[9].NewValue = 60;
            points[19].NewValue = 5;
            Assert.Null(points[19].NewValue);
            // The result pairs success with the number of points sent. Changed sends only point 9,
            // the one point with a pending value.
            Assert.Equal((true, 1), await plug.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.Changed));
            Assert.Equal(60, points[9].LastSetValue);
            await StandIn.Until(() => (int)StandIn.Dps(devices, StandIn.Plug).Result["9"] == 60);
            // Point 19 stays at 0 on the device, because the refused value was never sent.
            Assert.Equal(0, (int)(await StandIn.Dps(devices, StandIn.Plug))["19"]);

            points[int.MinValue].NewValue = "All On";
            // The command sets both switches, so two points are sent.
            Assert.Equal((true, 2), await plug.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.Changed));
            await StandIn.Until(() => (bool)StandIn.Dps(devices, StandIn.Plug).Result["1"] && (bool)StandIn.Dps(devices, StandIn.Plug).Result["2"]);
            Assert.Equal(true, points[2].CurrentValue);

            // With nothing pending, All still sends four points, so it does not depend on
            // NewValue.
            Assert.Equal((true, 4), await plug.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.All));
        }

        [Fact]
        public async Task AutoCreateDevicesCreatesADeviceFromItsBeacon()
        {
            using var devices = standIn.Devices();
            // With AutoCreateDevices on and no sync, logging in is enough for a beacon from an
            // unknown id to create the device.
            devices.AutoCreateDevices = true;
            await devices.TuyaClient.UserLogin();
            var added = new List<string>();
            devices.DevicesAdded += (s, e) => { lock (added) added.AddRange(e); };

            devices.TuyaNetwork.StartListener();

            await StandIn.Until(() => { lock (added) return added.Contains(StandIn.Bulb); });
            var bulb = devices.GetDeviceById(StandIn.Bulb);
            Assert.Equal("127.0.0.3", bulb.IpAddress);
            // The created bulb already has typed points, such as the enum at 21.
            Assert.IsType<TuyaDeviceEnumDataPoint>(bulb.TuyaDeviceDataPoints[21]);
            await StandIn.Until(() => bulb.IsConnected);
        }
    }
}
