/*
 * Enum data point whose allowed values come from the schema's range list. Input can either name a
 * value or give its position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuyaDeviceEnumDataPoint : TuyaDeviceDataPoint
    {
        private readonly List<string> enumValues;

        private HashSet<string> enumSet;

        internal TuyaDeviceEnumDataPoint(int dataPointIndex, Dictionary<string, object> dpSchema, Dictionary<string, object> property) : base(dataPointIndex, TuyaDeviceDataPointTypeEnum.Enum, dpSchema)
        {
            enumValues = (from i in ((List<object>)(dynamic)property["range"]) select i.ToString()).ToList();
            enumSet = new HashSet<string>(enumValues);
        }

        internal override bool TryParse(string value, out object result)
        {
            if (enumSet.Contains(value) == false)
            {
                int enumValue;

                if (int.TryParse(value, out enumValue))
                {
                    // Text that is not a value is read as a zero-based index: with a range of low,
                    // mid, high, "2" gives "high" and "3" is rejected. The exact, case-sensitive
                    // match is checked first, so a range entry that is itself a number is matched
                    // as text before any index reading.
                    if (enumValue >= 0 && enumValue < enumValues.Count)
                    {
                        result = enumValues[enumValue];
                        return true;
                    }
                }

                result = null;
                return false;
            }

            result = value;
            return true;
        }

        public IList<string> EnumValues
        {
            get
            {
                return new ReadOnlyCollection<string>(enumValues);
            }
        }
    }
}
