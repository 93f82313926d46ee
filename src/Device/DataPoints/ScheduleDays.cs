using System;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// One bit per day, so days combine with |. For example, Monday|Friday is 0x22 = 34, and every
    /// day together is 0x7F = 127. Bit 0x80 is unused.
    /// </summary>
    [Flags, Serializable]
    public enum ScheduleDays : byte
    {
        /// <summary>
        /// Schedule Days Enum
        /// </summary>
        Default = 0x00,

        /// <summary>
        /// Sunday should be 00000001 = 1
        /// </summary>
        Sunday = 0x01,

        /// <summary>
        /// Monday should be 00000010 = 2
        /// </summary>
        Monday = 0x02,

        /// <summary>
        /// Tuesday should be 00000100 = 4
        /// </summary>
        Tuesday = 0x04,

        /// <summary>
        /// Wednesday should be 00001000 = 8
        /// </summary>
        Wednesday = 0x08,

        /// <summary>
        /// Thursday should be 00010000 = 16
        /// </summary>
        Thursday = 0x10,

        /// <summary>
        /// Friday should be 00100000 = 32
        /// </summary>
        Friday = 0x20,

        /// <summary>
        /// Sataurday should be 01000000 = 64
        /// </summary>
        Saturday = 0x40
    }
}
