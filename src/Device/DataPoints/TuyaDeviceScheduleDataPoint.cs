/*
 * Schedule data point whose value is base64 text of packed schedule records. The data point's Code
 * chooses the record type: 6-byte ScheduleEntry records for normalTime and randomTime, 10-byte
 * CycleEntry records for cycleTime. TryParse takes a "{+}" prefix to merge entries into the
 * current value, "{-}" to remove them, or plain text to replace the whole schedule. Each
 * successful path refreshes the Schedule array, and ParseSchedule and BuildSchedule convert
 * between the text and entry lists.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuyaDeviceScheduleDataPoint : TuyaDeviceStringDataPoint
    {
        public Int32 MaximumSchedules { get; private set; }

        public ScheduleEntry[] Schedule { get; private set; }

        internal TuyaDeviceScheduleDataPoint(int dataPointIndex, Dictionary<string, object> dpSchema, Dictionary<string, object> property) : base(dataPointIndex, dpSchema, property, TuyaDeviceDataPointTypeEnum.Schedule)
        {

            // An unrecognised Code gives 0.
            MaximumSchedules = GetMaximumSchedules(Code);
        }

        internal override bool TryParse(string value, out object result)
        {
            result = null;

            if (value == null) return false;

            int decodedLength;

            if (value.StartsWith("{+}", StringComparison.Ordinal))
            {
                var schedule = ParseSchedule(Code, value.Substring(3), out decodedLength);

                // If no entry decodes, nothing is merged and the method falls through to return
                // false.
                if (schedule.Count > 0)
                {
                    var currentSchedule = ParseSchedule(Code, CurrentValue?.ToString(), out decodedLength);

                    // New entries already present in the current schedule are dropped, so merging
                    // does not duplicate them.
                    for (var i = 0; i < schedule.Count && currentSchedule.Count > 0;)
                    {
                        if (currentSchedule.IndexOf(schedule[i]) >= 0)
                            schedule.RemoveAt(i);
                        else
                            ++i;
                    }

                    // The oldest entries, at the front, make room. With a limit of 42, 40 current
                    // and 5 new entries, overflow is 3, so the first 3 current entries go and 42
                    // remain. The loop stops once the current list is empty, so a batch that alone
                    // exceeds the limit is kept whole.
                    var overflow = currentSchedule.Count + schedule.Count - MaximumSchedules;

                    while (overflow > 0 && currentSchedule.Count > 0)
                    {
                        currentSchedule.RemoveAt(0);
                        --overflow;
                    }

                    currentSchedule.AddRange(schedule);

                    result = BuildSchedule(Code, currentSchedule);
                    Schedule = currentSchedule.ToArray();

                    return true;
                }
            }
            else if (value.StartsWith("{-}", StringComparison.Ordinal))
            {
                var schedule = ParseSchedule(Code, value.Substring(3), out decodedLength);
                var currentSchedule = ParseSchedule(Code, CurrentValue?.ToString(), out decodedLength);

                // i is not advanced after a removal, so every copy of a matching entry is removed
                // before the next one is checked.
                for (var i = 0; i < schedule.Count && currentSchedule.Count > 0;)
                {
                    var index = currentSchedule.IndexOf(schedule[i]);

                    if (index >= 0)
                        currentSchedule.RemoveAt(index);
                    else
                        ++i;
                }

                // This branch always succeeds, even when nothing matched or the text did not
                // decode. An emptied schedule is sent as an empty string.
                result = BuildSchedule(Code, currentSchedule);
                Schedule = currentSchedule.ToArray();

                return true;
            }
            else
            {
                try
                {
                    // A plain value is accepted even when its records are bad, because
                    // ParseSchedule skips them. Only the decoded length limit rejects it, and then
                    // Schedule is left as it was.
                    var schedule = ParseSchedule(Code, value, out decodedLength).ToArray();

                    // The limit applies to the decoded byte count, not the base64 length, and uses
                    // MaxLength from the string data point.
                    if (decodedLength > MaxLength) throw new FormatException("value too long after base64 decoding");
                    Schedule = schedule;
                }
                catch (FormatException)
                {
                    return false;
                }

                result = value;
                return true;
            }

            result = null;
            return false;
        }

        public static Int32 GetMaximumSchedules(String code)
        {
            switch (code)
            {
                case "normalTime":
                case "randomTime":
                    return 42;

                case "cycleTime":
                    return 25;

                default:
                    return 0;
            }
        }

        public static Int32 GetScheduleSize(String code)
        {
            switch (code)
            {
                case "normalTime":
                case "randomTime":
                    return 6;

                case "cycleTime":
                    return 10;

                default:
                    return 0;
            }
        }

        public static List<ScheduleEntry> ParseSchedule(String code, String scheduleString, out Int32 decodedLength)
        {
            decodedLength = 0;

            var scheduleEntries = new List<ScheduleEntry>();

            // Blank text, an unknown code and text that is not valid base64 all give an empty list
            // with decodedLength 0.
            if (String.IsNullOrWhiteSpace(scheduleString)) return scheduleEntries;

            var dataPointSize = GetScheduleSize(code);

            if (dataPointSize == 0) return scheduleEntries;

            Byte[] data = null;

            try
            {
                data = Convert.FromBase64String(scheduleString);
                decodedLength = data.Length;
            }
            catch (FormatException)
            {
                return scheduleEntries;
            }

            // The data is cut into whole records and any tail shorter than one record is ignored,
            // so 20 bytes of 6-byte records give 3 entries and 2 leftover bytes.
            for (var i = 0; i + dataPointSize <= data.Length; i += dataPointSize)
            {
                var bytes = new Byte[dataPointSize];
                Array.Copy(data, i, bytes, 0, dataPointSize);

                // Records that throw FormatException are skipped. Of these two sizes, only the
                // CycleEntry constructor throws, on failed validation, so 6-byte records are kept
                // as read.
                try
                {
                    switch (dataPointSize)
                    {
                        case 6: scheduleEntries.Add(new ScheduleEntry(bytes)); break;
                        case 10: scheduleEntries.Add(new CycleEntry(bytes)); break;
                    }
                }
                catch (FormatException) { }
            }

            return scheduleEntries;
        }

        public static String BuildSchedule(String code, IList<ScheduleEntry> scheduleEntries)
        {
            var memoryStream = new MemoryStream();

            foreach (var scheduleEntry in scheduleEntries)
                scheduleEntry.ToBinaryString(memoryStream);

            // No entries give an empty string rather than base64 of nothing. One 6-byte entry
            // gives 8 base64 characters.
            if (memoryStream.Length == 0) return String.Empty;

            return Convert.ToBase64String(memoryStream.ToArray());
        }
    }
}
