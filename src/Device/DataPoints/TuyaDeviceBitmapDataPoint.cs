/*
 * Bitmap data point whose value is an unsigned integer of at most BitCount bits, with optional bit
 * labels read from the schema property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuyaDeviceBitmapDataPoint : TuyaDeviceDataPoint
    {
        private readonly List<string> labelValues;

        private readonly BitArray bitValues;

        internal TuyaDeviceBitmapDataPoint(int dataPointIndex, Dictionary<string, object> dpSchema, Dictionary<string, object> property) : base(dataPointIndex, TuyaDeviceDataPointTypeEnum.Bitmap, dpSchema)
        {
            labelValues = ((property.ContainsKey("label") == false) ? new List<string>() : (from i in ((List<object>)(dynamic)property["label"]) select i.ToString()).ToList());
            // The bit width comes from maxlen, or 64 when it is absent. The BitArray is used only
            // for its length.
            bitValues = new BitArray((property.ContainsKey("maxlen") == false) ? 64 : ((int)(dynamic)property["maxlen"]));
        }

        internal override bool TryParse(string value, out object result)
        {
            var dpValue = 0UL;

            // Widths under 64 bits limit the value to below 2 to the power of the width: with
            // maxlen 3, 0 to 7 pass and 8 fails. The Count < 64 guard is needed because a ulong
            // shift count wraps, so 1UL << 64 would be 1.
            if (UInt64.TryParse(value, out dpValue) == false || (bitValues.Count < 64 && dpValue >= 1UL << bitValues.Count))
            {
                result = null;
                return false;
            }

            result = dpValue;
            return true;
        }

        public IList<string> LabelValues => new ReadOnlyCollection<string>(labelValues);
        public int BitCount => bitValues.Length;
    }
}
