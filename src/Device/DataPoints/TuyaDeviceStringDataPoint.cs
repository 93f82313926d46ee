/*
 * String data point that limits a value to MaxLength characters, 255 unless the schema property
 * gives maxlen. The optional type argument lets derived data points share this setup under their
 * own type.
 */
using System;
using System.Collections.Generic;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuyaDeviceStringDataPoint : TuyaDeviceDataPoint
    {
        public Int32 MaxLength { get; private set; } = 255;

        internal TuyaDeviceStringDataPoint(Int32 dataPointIndex, Dictionary<string, object> dpSchema, Dictionary<string, object> property, TuyaDeviceDataPointTypeEnum tuyaDeviceDataPointTypeEnum = TuyaDeviceDataPointTypeEnum.String) : base(dataPointIndex, tuyaDeviceDataPointTypeEnum, dpSchema)
        {
            if (property.ContainsKey("maxlen")) MaxLength = (int)(dynamic)property["maxlen"];
        }

        internal override bool TryParse(string value, out object result)
        {
            // A string exactly MaxLength long is accepted.
            if (value.Length > MaxLength)
            {
                result = null;
                return false;
            }

            result = value;
            return true;
        }
    }
}
