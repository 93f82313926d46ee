/*
 * Integer data point bounded by the schema's min, max and step, with scale and unit carried
 * alongside.
 */
using System;
using System.Collections.Generic;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuyaDeviceValueDataPoint : TuyaDeviceDataPoint
    {
        /// <summary>
        /// The defaults cover the full int range with step 1, so a property without limits accepts
        /// any integer.
        /// </summary>
        public Int32 Min { get; private set; } = Int32.MinValue;

        public Int32 Max { get; private set; } = Int32.MaxValue;

        public Int32 Step { get; private set; } = 1;

        public Int32 Scale { get; private set; }

        public String Unit { get; private set; } = String.Empty;

        internal TuyaDeviceValueDataPoint(int dataPointIndex, Dictionary<string, object> dpSchema, Dictionary<string, object> property) : base(dataPointIndex, TuyaDeviceDataPointTypeEnum.Value, dpSchema)
        {
            if (property.ContainsKey("min")) Min = (int)(dynamic)property["min"];
            if (property.ContainsKey("max")) Max = (int)(dynamic)property["max"];
            if (property.ContainsKey("scale")) Scale = (int)(dynamic)property["scale"];
            if (property.ContainsKey("step")) Step = (int)(dynamic)property["step"];
            if (property.ContainsKey("unit")) Unit = (string)(dynamic)property["unit"];
        }

        internal override bool TryParse(string value, out object result)
        {
            int dpValue;

            // The value must parse as an int, lie between Min and Max inclusive, and be a multiple
            // of Step counted from zero, not from Min. With Min 1, Max 100 and Step 5, "25" passes
            // while "27" and "1" fail. Scale plays no part, so the raw integer is what gets
            // checked.
            if (!int.TryParse(value, out dpValue) || dpValue < Min || dpValue > Max || dpValue % Step != 0)
            {
                result = null;
                return false;
            }

            result = dpValue;
            return true;
        }
    }
}
