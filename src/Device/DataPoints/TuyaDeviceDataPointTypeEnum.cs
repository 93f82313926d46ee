/*
 * Data point kinds; 0 is no member, so a default value is neither None nor any named kind.
 */
using System;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public enum TuyaDeviceDataPointTypeEnum
    {
        None = int.MinValue,
        Command = -1,
        Boolean = 1,
        Value = 2,
        String = 3,
        Enum = 4,
        RgbHsv = 5,
        Bitmap = 6,
        Schedule = 7
    }
}
