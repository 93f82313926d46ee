/*
 * Tests how a device data point collection is built from a JSON schema and how each kind of point
 * checks and normalises input. Build deserialises the schema, passes it through
 * TuyaClient.ExpandJson and then TuyaDeviceDataPoint.ProcessSchema into a fresh collection, so
 * each test gets its own points and no state is shared. Parsed turns a failed TryParse into the
 * string "rejected", so accepted and refused input can be checked with the same Assert.Equal.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TuyaSmart.Device.DataPoints;
using Xunit;

namespace TuyaSmart.Tests
{
    public class DataPointTests
    {
        /// <summary>
        /// Eight points covering bool, value, enum, bitmap and string. The tests show that the
        /// class is not picked by property type alone: the string points 5, 6 and 8 each become a
        /// different class.
        /// </summary>
        internal const string SchemaJson = @"{""schema"":[
            {""id"":1,""code"":""switch_1"",""mode"":""rw"",""property"":{""type"":""bool""}},
            {""id"":2,""code"":""switch_2"",""mode"":""rw"",""property"":{""type"":""bool""}},
            {""id"":3,""code"":""bright_value"",""mode"":""rw"",""property"":{""type"":""value"",""min"":10,""max"":1000,""step"":10}},
            {""id"":4,""code"":""work_mode"",""mode"":""rw"",""property"":{""type"":""enum"",""range"":[""white"",""colour"",""scene""]}},
            {""id"":5,""code"":""colour_data"",""mode"":""rw"",""desc"":"""",""property"":{""type"":""string"",""maxlen"":14}},
            {""id"":6,""code"":""normalTime"",""mode"":""rw"",""desc"":"""",""property"":{""type"":""string"",""maxlen"":255}},
            {""id"":7,""code"":""fault"",""mode"":""ro"",""property"":{""type"":""bitmap"",""label"":[""a"",""b"",""c""],""maxlen"":3}},
            {""id"":8,""code"":""note"",""mode"":""rw"",""property"":{""type"":""string"",""maxlen"":8}}]}";

        /// <summary>
        /// Takes a schema argument so that other tests can build from their own JSON; it defaults
        /// to SchemaJson.
        /// </summary>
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
            // Points built by two separate Build calls compare equal, so Equals compares contents
            // rather than references, while switch_2 differs from switch_1.
            Assert.True(dataPoints[1].Equals((object)Build()[1]));
            Assert.False(dataPoints[1].Equals((object)dataPoints[2]));

            // The schema has no entry at int.MinValue, yet ProcessSchema puts a command point
            // there that offers commands such as "All On".
            var command = Assert.IsType<TuyaDeviceCommandDataPoint>(dataPoints[int.MinValue]);
            Assert.Contains(command.Commands, c => c.CommandName == "All On");
            // These two commands differ only in their third argument and the set still keeps one
            // of them, so that argument takes no part in equality or hashing.
            Assert.Single(new HashSet<TuyaDeviceDataPointCommand> { new TuyaDeviceDataPointCommand("On", 1, "1:true", 1), new TuyaDeviceDataPointCommand("On", 1, "2:true", 1) });
            command.NewValue = "All On";
            // The command writes each target's NewValue as the text "true", not as a bool.
            Assert.Equal("true", dataPoints[1].NewValue);
            Assert.Equal("true", dataPoints[2].NewValue);
        }
   
        private static object Parsed(TuyaDeviceDataPoint dataPoint, string value)
        {
            return dataPoint.TryParse(value, out var result) ? result : "rejected";
        }

        [Fact]
        public void ValuesEnumsAndBitmapsKeepToTheirSchema()
        {
            var dataPoints = Build();

            // Point 3 has min 10, max 1000 and step 10. Both bounds are accepted; 0 and 1010 fall
            // outside them, and 15 is in range but not on the step grid.
            Assert.Equal(10, Parsed(dataPoints[3], "10"));
            Assert.Equal(1000, Parsed(dataPoints[3], "1000"));
            Assert.Equal("rejected", Parsed(dataPoints[3], "0"));
            Assert.Equal("rejected", Parsed(dataPoints[3], "1010"));
            Assert.Equal("rejected", Parsed(dataPoints[3], "15"));

            Assert.Equal("scene", Parsed(dataPoints[4], "scene"));
            // An enum accepts either a name or a zero-based index into range: "1" gives "colour",
            // and "3" is past the last index, which is 2.
            Assert.Equal("colour", Parsed(dataPoints[4], "1"));
            Assert.Equal("rejected", Parsed(dataPoints[4], "3"));
            Assert.Equal("rejected", Parsed(dataPoints[4], "music"));

            // Three labels allow bits 0 to 2, so 7 (all three set) is accepted as a ulong; 8 needs
            // a fourth bit and is refused.
            Assert.Equal(7UL, Parsed(dataPoints[7], "7"));
            Assert.Equal("rejected", Parsed(dataPoints[7], "8"));
        }

        [Fact]
        public void ColoursExpandToFourteenCharacters()
        {
            var colour = Build()[5];

            // Six hex digits are kept and eight more are added to make fourteen. For these pure
            // colours the added digits end in ffff.
            Assert.Equal("ff00000000ffff", Parsed(colour, "ff0000"));
            // Upper-case input is accepted; the result is lower-cased before comparing, so its
            // case is not fixed by this test.
            Assert.Equal("00ff000055ffff", Parsed(colour, "00FF00").ToString().ToLowerInvariant());
            // Input that already has fourteen characters is returned as is.
            Assert.Equal("00ffff00abffff", Parsed(colour, "00ffff00abffff"));
            Assert.Equal("ff008000ebffff", Parsed(colour, "ff0080"));
            // Four digits and non-hex digits are both refused.
            Assert.Equal("rejected", Parsed(colour, "ff00"));
            Assert.Equal("rejected", Parsed(colour, "gg0000"));
        }

        /// <summary>
        /// Builds the schedule text for the point's code, "normalTime", from the given entries.
        /// </summary>
        private static string Schedule(params ScheduleEntry[] entries)
        {
            return TuyaDeviceScheduleDataPoint.BuildSchedule("normalTime", entries);
        }

        [Fact]
        public void SchedulesAddAndRemoveEntries()
        {
            var dataPoints = Build();
            var schedule = (TuyaDeviceScheduleDataPoint)dataPoints[6];
            var morning = new ScheduleEntry { Days = ScheduleDays.Monday, StartTime = new HourMinute(7, 0), EndTime = new HourMinute(8, 0) };
            var evening = new ScheduleEntry { Days = ScheduleDays.Friday, StartTime = new HourMinute(18, 0), EndTime = new HourMinute(22, 30) };

            // An update prefixed with "{+}" adds entries; the null first argument is accepted
            // here.
            schedule.ProcessUpdate(null, "{+}" + Schedule(morning));
            schedule.ProcessUpdate(null, "{+}" + Schedule(morning, evening));
            // The second add repeats morning, yet it appears only once, so entries already present
            // are not added again.
            Assert.Equal(Schedule(morning, evening), schedule.CurrentValue);
            Assert.Equal(new[] { morning, evening }, schedule.Schedule);

            // "{-}" removes the given entries and keeps the rest.
            schedule.ProcessUpdate(null, "{-}" + Schedule(morning));
            Assert.Equal(Schedule(evening), schedule.CurrentValue);
            // TryParse applies the "{+}" prefix against the current value, so adding an entry that
            // is already there returns the schedule unchanged.
            Assert.Equal(Schedule(evening), Parsed(schedule, "{+}" + Schedule(evening)));
        }
    }
}
