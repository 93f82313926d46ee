using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
            Assert.Equal(new[] { StandIn.Bulb, StandIn.Plug, StandIn.Porch }, added.OrderBy(id => id));
            var bulb = devices.GetDeviceById(StandIn.Bulb);
            Assert.Equal("Hall light", bulb.Name);
            Assert.Equal("white", bulb.TuyaDeviceDataPoints[21].CurrentValue);
            Assert.IsType<TuyaDeviceRgbHsvDataPoint>(bulb.TuyaDeviceDataPoints[24]);

            Assert.True((await devices.TuyaClient.RequestDeviceReset(StandIn.Plug)).IsSuccessful());
            Assert.True((await devices.SyncDevices()).Item1);
            Assert.Equal(new[] { StandIn.Plug }, removed);
            Assert.Null(devices.GetDeviceById(StandIn.Plug));

            Assert.False((await devices.SyncDevices("")).Item1);
            Assert.False((await devices.SyncDevices("{not json")).Item1);
            Assert.False((await devices.SyncDevices("{\"other\":[]}")).Item1);
            Assert.NotNull(devices.GetDeviceById(StandIn.Bulb));
        }

        [Fact]
        public async Task SavedDevicesLoadIntoANewList()
        {
            using var devices = standIn.Devices();
            await devices.SyncDevices();
            devices.GetDeviceById(StandIn.Bulb).TuyaDeviceDataPoints[22].NewValue = 300;
            var saved = new MemoryStream();
            Assert.Equal(devices.GetDeviceCount(), devices.SaveDevices(saved));

            using var loaded = standIn.Devices();
            saved.Position = 0;
            var ids = loaded.LoadDevices(saved);

            Assert.Equal(devices.GetDeviceIds().OrderBy(id => id), ids.OrderBy(id => id));
            var before = devices.GetDeviceById(StandIn.Bulb);
            var after = loaded.GetDeviceById(StandIn.Bulb);
            Assert.Equal(before.LocalKey, after.LocalKey);
            Assert.Same(loaded, after.TuyaDevices);
            Assert.Equal(before.TuyaDeviceDataPoints.Select(dp => (dp.DataPointIndex, dp.CurrentValue, dp.NewValue)),
                after.TuyaDeviceDataPoints.Select(dp => (dp.DataPointIndex, dp.CurrentValue, dp.NewValue)));
            after.TuyaDeviceDataPoints[int.MinValue].NewValue = "Blue";
            Assert.Equal("true", after.TuyaDeviceDataPoints[20].NewValue);
        }
    }
}
