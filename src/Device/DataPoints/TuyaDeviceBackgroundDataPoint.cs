/*
 * Models timed switch schedules as fixed-size binary records. HourMinute packs a time of day into
 * two bytes, high byte first, that hold the minutes since midnight. ScheduleEntry writes a 6-byte
 * record of switch number, day byte, start time and end time, and CycleEntry appends open and off
 * times to make 10 bytes. Each type can be built from defaults, from a copy, or from a byte array
 * in the same layout that ToBinaryString writes, so reading and writing round-trip. Validity
 * checks bound the hour, minute, switch number and day byte, and equality compares field values.
 */
using System;
using System.IO;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class HourMinute
    {
        /// <summary>
        /// Hour is 0 to 23 for a valid time. Both fields are readonly, so an instance never changes
        /// after construction and can be shared between entries, as the ScheduleEntry copy
        /// constructor does.
        /// </summary>
        public readonly Byte Hour;
        public readonly Byte Minute;

        public HourMinute(Byte hour, Byte minute)
        {
            this.Hour = hour;
            this.Minute = minute;
        }

        /// <summary>
        /// Only the Hours and Minutes components are kept and days and seconds are dropped, so a
        /// span of 1 day 2 h 15 m 40 s becomes 2:15.
        /// </summary>
        public HourMinute(TimeSpan timeSpan)
        {
            this.Hour = (Byte)timeSpan.Hours;
            this.Minute = (Byte)timeSpan.Minutes;
        }

        public HourMinute(Byte[] data, int offset)
        {
            // The two bytes give 3*256+42 = 810 for 0x03 0x2A, which splits into 13:30. An
            // out-of-range count such as 1500 gives hour 25, which IsValid then rejects.
            int timestamp = data[offset] * 256 + data[offset + 1];

            this.Hour = (Byte)(timestamp / 60);
            this.Minute = (Byte)(timestamp % 60);
        }

        public Boolean IsValid
        {
            get
            {
                if (this.Hour > 23) return false;
                if (this.Minute > 59) return false;

                return true;
            }
        }

        public override int GetHashCode()
        {
            int hash = Hour.GetHashCode();
            hash = hash * 23 + Minute.GetHashCode();

            return hash;
        }

        public override Boolean Equals(object obj)
        {
            // Two instances are equal when hour and minute match, even if they are different
            // objects.
            if (this == obj)
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            HourMinute other = obj as HourMinute;

            if (other == null)
            {
                return false;
            }

            return Hour == other.Hour && Minute == other.Minute;
        }

        public virtual MemoryStream ToBinaryString(MemoryStream memoryStream)
        {
            // Inverse of the byte constructor: 13:30 becomes 810, written as 0x03 then 0x2A.
            int timestamp = this.Hour * 60 + this.Minute;

            memoryStream.WriteByte((Byte)(timestamp / 256));
            memoryStream.WriteByte((Byte)(timestamp % 256));

            return memoryStream;
        }

        public TimeSpan ToTimeSpan() { return new TimeSpan(this.Hour, this.Minute, 0); }
    }

    [Serializable]
    public class ScheduleEntry
    {
        public Byte SwitchNumber { get; set; }

        public ScheduleDays Days { get; set; }

        public HourMinute StartTime { get; set; }

        public HourMinute EndTime { get; set; }

        /// <summary>
        /// The defaults describe switch 1 running the whole day, 0:00 to 23:59, on the default
        /// days.
        /// </summary>
        public ScheduleEntry()
        {
            SwitchNumber = 1;
            Days = ScheduleDays.Default;
            StartTime = new HourMinute(0, 0);
            EndTime = new HourMinute(23, 59);
        }

        /// <summary>
        /// Copies the fields, sharing the HourMinute instances, and throws FormatException if the
        /// copy fails IsScheduleEntryValid.
        /// </summary>
        public ScheduleEntry(ScheduleEntry scheduleEntry)
        {
            SwitchNumber = scheduleEntry.SwitchNumber;
            Days = scheduleEntry.Days;
            StartTime = scheduleEntry.StartTime;
            EndTime = scheduleEntry.EndTime;

            if (IsScheduleEntryValid == false) throw new FormatException("Validation failed");
        }

        /// <summary>
        /// Reads the 6-byte layout that ToBinaryString writes. Longer arrays are accepted so
        /// CycleEntry can pass its 10 bytes here. The fields are not checked, and IsValid reports a
        /// bad record afterwards.
        /// </summary>
        public ScheduleEntry(Byte[] scheduleEntryBytes)
        {
            if (scheduleEntryBytes.Length < 6) throw new FormatException("String length");

            SwitchNumber = scheduleEntryBytes[0];
            Days = (ScheduleDays)scheduleEntryBytes[1];
            StartTime = new HourMinute(scheduleEntryBytes, 2);
            EndTime = new HourMinute(scheduleEntryBytes, 4);
        }

        protected Boolean IsScheduleEntryValid
        {
            get
            {
                // Switch numbers above 64 fail. The day byte must be below 128, so only its low
                // seven bits may be set. Both times must be valid, and start must differ from end
                // in value.
                if (SwitchNumber > 64) return false;
                if ((Byte)Days >= 128) return false;
                if (!StartTime.IsValid | !EndTime.IsValid) return false;
                if (StartTime.Equals(EndTime)) return false;

                return true;
            }
        }

        public virtual Boolean IsValid => IsScheduleEntryValid;

        /// <summary>
        /// Writes switch number, day byte, start and end, 6 bytes in the order the byte constructor
        /// reads them.
        /// </summary>
        public virtual MemoryStream ToBinaryString(MemoryStream memoryStream)
        {
            memoryStream.WriteByte(SwitchNumber);
            memoryStream.WriteByte((Byte)Days);
            StartTime.ToBinaryString(memoryStream);
            EndTime.ToBinaryString(memoryStream);

            return memoryStream;
        }

        public override int GetHashCode()
        {
            int hash = 17;

            hash = hash * (23 + SwitchNumber.GetHashCode());
            hash = hash * (23 + Days.GetHashCode());
            hash = hash * (23 + StartTime.GetHashCode());
            hash = hash * (23 + EndTime.GetHashCode());

            return hash;
        }

        public override Boolean Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            ScheduleEntry other = obj as ScheduleEntry;

            if (other == null)
            {
                return false;
            }

            if (SwitchNumber != other.SwitchNumber) return false;
            if (Days != other.Days) return false;
            // The static object.Equals treats two null times as equal and one null as unequal, and
            // otherwise calls HourMinute.Equals.
            if (!Equals(StartTime, other.StartTime)) return false;
            if (!Equals(EndTime, other.EndTime)) return false;

            return true;
        }
    }

    [Serializable]
    public class CycleEntry : ScheduleEntry
    {
        public HourMinute OpenTime { get; set; }

        public HourMinute OffTime { get; set; }

        public CycleEntry()
        {
            InitializeCycleTimes();
        }

        /// <summary>
        /// The base constructor copies and validates the schedule part. A CycleEntry source also
        /// supplies its open and off times, while a plain ScheduleEntry gets the 0:05 defaults.
        /// </summary>
        public CycleEntry(ScheduleEntry scheduleEntry) : base(scheduleEntry)
        {
            var cycleEntry = scheduleEntry as CycleEntry;

            if (cycleEntry != null)
            {
                OpenTime = cycleEntry.OpenTime;
                OffTime = cycleEntry.OffTime;
                return;
            }

            InitializeCycleTimes();
        }

        public CycleEntry(Byte[] cycleEntryBytes) : base(cycleEntryBytes)
        {
            // The base constructor has already required at least 6 bytes. A cycle record must be
            // exactly 10, with the open time at offset 6 and the off time at offset 8.
            if (cycleEntryBytes.Length != 10) throw new FormatException("String length");

            OpenTime = new HourMinute(cycleEntryBytes, 6);
            OffTime = new HourMinute(cycleEntryBytes, 8);

            // Unlike a 6-byte record, a cycle record is validated on parse, covering both its own
            // times and the schedule part.
            if (IsCycleEntryValid == false) throw new FormatException("Validation failed");
        }

        private void InitializeCycleTimes()
        {
            OpenTime = new HourMinute(0, 5);
            OffTime = new HourMinute(0, 5);
        }

        protected Boolean IsCycleEntryValid
        {
            get
            {
                if (!OpenTime.IsValid | !OffTime.IsValid) return false;
                if (OpenTime == OffTime) return false;

                return IsScheduleEntryValid;
            }
        }

        public override Boolean IsValid => IsCycleEntryValid;

        /// <summary>
        /// Writes the base 6 bytes, then the open and off times, giving the 10-byte layout the byte
        /// constructor reads.
        /// </summary>
        public override MemoryStream ToBinaryString(MemoryStream memoryStream)
        {
            base.ToBinaryString(memoryStream);
            OpenTime.ToBinaryString(memoryStream);
            OffTime.ToBinaryString(memoryStream);

            return memoryStream;
        }

        public override int GetHashCode()
        {
            int hash = base.GetHashCode();

            hash = hash * (23 + OpenTime.GetHashCode());
            hash = hash * (23 + OffTime.GetHashCode());

            return hash;
        }

        public override Boolean Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            CycleEntry other = obj as CycleEntry;

            if (other == null)
            {
                return false;
            }

            if (!Equals(OpenTime, other.OpenTime)) return false;
            if (!Equals(OffTime, other.OffTime)) return false;

            // Cycle fields are compared first, then the schedule fields through the base.
            return base.Equals(obj);
        }
    }
}
