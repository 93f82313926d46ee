/*
 * Runs TuyaDevices against the StandIn process's MQTT broker to check control, updates and resets
 * when no LAN address is known. Devices(mqtt: true) points the beacon listener at an unused port,
 * so only the broker is heard. Listen notes how many lines the process has printed and then waits
 * for the subscription line after that point, so output from an earlier test cannot satisfy the
 * wait. Tests share one StandIn through the class fixture and the non-parallel "StandIn"
 * collection.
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
    public class MqttTests : IClassFixture<StandIn>
    {
        private readonly StandIn standIn;

        public MqttTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Starts the listener and waits until it has subscribed to the device's topic.
        /// </summary>
        private TuyaDevice Listen(TuyaDevices devices, string id)
        {
            // Taken before StartListener, so that only the subscription from this listener counts.
            var from = standIn.LineCount;
            devices.TuyaNetwork.StartListener();
            standIn.WaitForLine("subscribed smart/mb/in/" + id, from);
            return devices.GetDeviceById(id);
        }

        [Fact]
        public async Task WithoutTcpCommandsGoOverMqttAndTheAnswerReachesTheDataPoints()
        {
            using var devices = standIn.Devices(mqtt: true);
            // The cloud copy says point 2 is true; the device's answer, false, arriving through
            // MQTT proves that the reply was processed.
            await StandIn.SyncWithOneDataPointTrue(devices, StandIn.Plug, "2");
            var plug = Listen(devices, StandIn.Plug);
            Assert.True(plug.IsMqttOnline);
            Assert.False(plug.IsTcpOnline);
            var changes = new List<Tuple<int, object, object>>();
            devices.DeviceChangedEvent += (s, e) => { lock (changes) changes.AddRange(e); };

            plug.TuyaDeviceDataPoints[1].NewValue = true;
            // With TCP offline, the single changed point still counts as applied, sent over MQTT.
            Assert.Equal((true, 1), await plug.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.Changed));

            await StandIn.Until(() => { lock (changes) return changes.Any(c => c.Item1 == 2 && false.Equals(c.Item2)); });
            Assert.True((bool)(await StandIn.Dps(devices, StandIn.Plug))["1"]);
        }

        [Fact]
        public async Task RequestUpdateEndsInTheUpdateInfoBeingReset()
        {
            using var devices = standIn.Devices(mqtt: true);
            await devices.SyncDevices();
            var bulb = Listen(devices, StandIn.Bulb);
            // In the sample data the bulb has an update waiting; polling covers the time before
            // its status is fetched.
            await StandIn.Until(() => bulb.HasUpdates == TuyaDeviceUpgradeStatus.HAS_UPGRADE);

            var from = standIn.LineCount;
            Assert.True(await bulb.RequestUpdate());
            Assert.Equal(TuyaDeviceUpgradeStatus.UPGRADING, bulb.HasUpdates);
            // The StandIn process logs the MQTT message it received for the bulb, which confirms
            // the request went over MQTT.
            standIn.WaitForLine("mqtt " + StandIn.Bulb + ": protocol 15", from);

            // the update's MQTT message resets the upgrade info, and the sync that follows fetches it again
            await StandIn.Until(() => bulb.HasUpdates == TuyaDeviceUpgradeStatus.NO_UPGRADE);
        }

        [Fact]
        public async Task FactoryResetTakesTheDeviceOfflineAndThenRemovesIt()
        {
            using var devices = standIn.Devices(mqtt: true);
            await devices.SyncDevices();
            var porch = Listen(devices, StandIn.Porch);
            var removed = new List<string>();
            devices.DevicesRemoved += (s, e) => { lock (removed) removed.AddRange(e); };

            Assert.True(await porch.RequestFactoryReset());

            await StandIn.Until(() => !porch.IsMqttOnline);
            // Removal waits up to 40 seconds, twice the default, because it follows the device
            // going offline.
            await StandIn.Until(() => { lock (removed) return removed.Contains(StandIn.Porch); }, 40);
            Assert.Null(devices.GetDeviceById(StandIn.Porch));
        }

        [Fact]
        public async Task WithoutABrokerUpdateAndResetRequestsFail()
        {
            // Without mqtt the broker port is an unused one, so each request returns false rather
            // than throwing.
            using var devices = standIn.Devices();
            await devices.SyncDevices();
            var plug = devices.GetDeviceById(StandIn.Plug);

            Assert.False(await plug.RequestUpdate());
            Assert.False(await plug.RequestFactoryReset());
            Assert.False(await plug.RequestWifiReset());
        }
    }
}
