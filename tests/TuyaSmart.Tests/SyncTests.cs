/*
 * Tests the cloud sync, saving and loading of TuyaDevices against the StandIn process's sample
 * account. SyncDevices either fetches the device list or takes one as JSON text. It raises
 * DevicesAdded and DevicesRemoved and reports success in Item1, and bad lists leave existing
 * devices alone. SaveDevices and LoadDevices write devices to a stream and read them into another
 * list. A load that fails returns null and keeps what is already there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TuyaSmart.Cloud;
using TuyaSmart.Device;
using TuyaSmart.Device.DataPoints;
using Xunit;

namespace TuyaSmart.Tests
{
    [Collection("StandIn")]
    public class SyncTests : IClassFixture<StandIn>
    {
        private readonly StandIn standIn;

        public SyncTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public async Task SyncAddsTheCloudsDevicesAndRemovesOnesThatLeftIt()
        {
            using var devices = standIn.Devices();
            var added = new List<string>();
            var removed = new List<string>();
            devices.DevicesAdded += (s, e) => added.AddRange(e);
            devices.DevicesRemoved += (s, e) => removed.AddRange(e);

            Assert.True((await devices.SyncDevices()).Item1);
            // The first sync adds all three sample devices; they are sorted because the event
            // order is not fixed.
            Assert.Equal(new[] { StandIn.Bulb, StandIn.Plug, StandIn.Porch }, added.OrderBy(id => id));
            var bulb = devices.GetDeviceById(StandIn.Bulb);
            Assert.Equal("Hall light", bulb.Name);
            Assert.Equal("white", bulb.TuyaDeviceDataPoints[21].CurrentValue);
            Assert.IsType<TuyaDeviceRgbHsvDataPoint>(bulb.TuyaDeviceDataPoints[24]);

            // Resetting the plug through the cloud takes it off the account, so the next sync
            // removes it locally.
            Assert.True((await devices.TuyaClient.RequestDeviceReset(StandIn.Plug)).IsSuccessful());
            Assert.True((await devices.SyncDevices()).Item1);
            Assert.Equal(new[] { StandIn.Plug }, removed);
            Assert.Null(devices.GetDeviceById(StandIn.Plug));

            // An empty string, broken JSON, or an object without a device list each give false and
            // remove nothing.
            Assert.False((await devices.SyncDevices("")).Item1);
            Assert.False((await devices.SyncDevices("{not json")).Item1);
            Assert.False((await devices.SyncDevices("{\"other\":[]}")).Item1);
            Assert.NotNull(devices.GetDeviceById(StandIn.Bulb));
        }

        [Fact]
        public async Task SyncFromAListWhileTheCloudRefusesLeavesTheUpgradeStatusUnknown()
        {
            using var devices = standIn.Devices();
            await devices.TuyaClient.UserLogin();
            var list = JObject.Parse((await devices.TuyaClient.GetDeviceList()).GetRawJson())["result"].ToString();

            // With a wrong password the sync from a supplied list still succeeds, but the upgrade
            // status cannot be fetched and stays UNKNOWN.
            using var refused = new TuyaDevices(standIn.Client(new TuyaEmailCredentials(1, "user@example.com", "wrong")), CancellationToken.None);
            Assert.True((await refused.SyncDevices(list)).Item1);
            Assert.Equal(TuyaDeviceUpgradeStatus.UNKNOWN, refused.GetDeviceById(StandIn.Bulb).HasUpdates);
        }

        [Fact]
        public async Task SavedDevicesLoadIntoANewList()
        {
            using var devices = standIn.Devices();
            await devices.SyncDevices();
            // Gives the bulb a pending value so that the round trip also covers NewValue.
            devices.GetDeviceById(StandIn.Bulb).TuyaDeviceDataPoints[22].NewValue = 300;
            var saved = new MemoryStream();
            // SaveDevices returns how many devices it wrote.
            Assert.Equal(devices.GetDeviceCount(), devices.SaveDevices(saved));

            using var loaded = standIn.Devices();
            saved.Position = 0;
            var ids = loaded.LoadDevices(saved);

            Assert.Equal(devices.GetDeviceIds().OrderBy(id => id), ids.OrderBy(id => id));
            var before = devices.GetDeviceById(StandIn.Bulb);
            var after = loaded.GetDeviceById(StandIn.Bulb);
            Assert.Equal(before.LocalKey, after.LocalKey);
            Assert.True(((object)before).Equals(after));
            // Loaded devices point back to the list that loaded them, not to the one that saved
            // them.
            Assert.Same(loaded, after.TuyaDevices);
            Assert.Equal(before.TuyaDeviceDataPoints.Select(dp => (dp.DataPointIndex, dp.CurrentValue, dp.NewValue)),
                after.TuyaDeviceDataPoints.Select(dp => (dp.DataPointIndex, dp.CurrentValue, dp.NewValue)));
            // On the loaded bulb, the command "Blue" writes "true" into point 20, so command
            // points still work after loading.
            after.TuyaDeviceDataPoints[int.MinValue].NewValue = "Blue";
            Assert.Equal("true", after.TuyaDeviceDataPoints[20].NewValue);

            // Builds a stream that starts with the saved stream's first object and is followed by
            // dictionaries. One of them holds a Version under "verSw" for the bulb.
            var formatter = new BinaryFormatter();
            saved.Position = 0;
            var altered = new MemoryStream();
            formatter.Serialize(altered, formatter.Deserialize(saved));
            formatter.Serialize(altered, new Dictionary<string, TuyaDevice>());
            formatter.Serialize(altered, new Dictionary<string, Dictionary<string, object>> { [StandIn.Bulb] = new Dictionary<string, object> { ["verSw"] = new Version(2, 1) } });
            formatter.Serialize(altered, new Dictionary<string, Dictionary<string, object>>());
            formatter.Serialize(altered, new Dictionary<string, DateTime>());
            formatter.Serialize(altered, new Dictionary<string, List<Dictionary<string, object>>>());
            formatter.Serialize(altered, new Dictionary<string, DateTime>());
            altered.Position = 0;
            // LoadDevices returns null for this stream, and the bulb already loaded is still
            // there.
            Assert.Null(loaded.LoadDevices(altered));
            Assert.NotNull(loaded.GetDeviceById(StandIn.Bulb));
        }
    }
}
