using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TuyaSmart.Device.DataPoints;
using Xunit;

namespace TuyaSmart.Tests
{
    public class DataPointTests
    {
        internal const string SchemaJson = @"{""schema"":[
            {""id"":1,""code"":""switch_1"",""mode"":""rw"",""property"":{""type"":""bool""}},
            {""id"":2,""code"":""switch_2"",""mode"":""rw"",""property"":{""type"":""bool""}},
            {""id"":3,""code"":""bright_value"",""mode"":""rw"",""property"":{""type"":""value"",""min"":10,""max"":1000,""step"":10}},
            {""id"":4,""code"":""work_mode"",""mode"":""rw"",""property"":{""type"":""enum"",""range"":[""white"",""colour"",""scene""]}},
            {""id"":5,""code"":""colour_data"",""mode"":""rw"",""desc"":"""",""property"":{""type"":""string"",""maxlen"":14}},
            {""id"":6,""code"":""normalTime"",""mode"":""rw"",""desc"":"""",""property"":{""type"":""string"",""maxlen"":255}},
            {""id"":7,""code"":""fault"",""mode"":""ro"",""property"":{""type"":""bitmap"",""label"":[""a"",""b"",""c""],""maxlen"":3}},
            {""id"":8,""code"":""note"",""mode"":""rw"",""desc"":"""",""property"":{""type"":""string"",""maxlen"":8}}]}";

        internal static TuaDeviceDataPoints Build(string schemaJson = SchemaJson)
        {
            var dataPoints = new TuaDeviceDataPoints();
            TuyaDeviceDataPoint.ProcessSchema(TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(schemaJson)), dataPoints);
            return dataPoints;
        }

        [Fact]
        public void SchemaBuildsEachTypeAndTheRulesCommandPoint()
        {
            var dataPoints = Build();

            Assert.IsType<TuyaDeviceBooleanDataPoint>(dataPoints[1]);
            Assert.IsType<TuyaDeviceValueDataPoint>(dataPoints[3]);
            Assert.IsType<TuyaDeviceEnumDataPoint>(dataPoints[4]);
            Assert.IsType<TuyaDeviceRgbHsvDataPoint>(dataPoints[5]);
            Assert.IsType<TuyaDeviceScheduleDataPoint>(dataPoints[6]);
            Assert.IsType<TuyaDeviceBitmapDataPoint>(dataPoints[7]);
            Assert.IsType<TuyaDeviceStringDataPoint>(dataPoints[8]);

            var command = Assert.IsType<TuyaDeviceCommandDataPoint>(dataPoints[int.MinValue]);
            Assert.Contains(command.Commands, c => c.CommandName == "All On");
            command.NewValue = "All On";
            Assert.Equal("true", dataPoints[1].NewValue);
            Assert.Equal("true", dataPoints[2].NewValue);
        }
    }
}
