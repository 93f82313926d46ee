/*
 * Boolean data point that accepts either a boolean word or an integer, and adjusts change
 * reporting for one product.
 */
using System;
using System.Collections.Generic;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuyaDeviceBooleanDataPoint : TuyaDeviceDataPoint
    {
        internal TuyaDeviceBooleanDataPoint(int dataPointIndex, Dictionary<string, object> dpSchema, Dictionary<string, object> property) : base(dataPointIndex, TuyaDeviceDataPointTypeEnum.Boolean, dpSchema) { }

        internal override bool TryParse(string value, out object result)
        {
            bool dpValue;

            // Falls back to an integer when the text is not true or false. Nonzero means true, so
            // "2" gives true, "0" gives false and "yes" is rejected.
            if (bool.TryParse(value, out dpValue) == false)
            {
                int dpValueNumber;

                if (int.TryParse(value, out dpValueNumber) == false)
                {
                    result = null;
                    return false;
                }

                dpValue = dpValueNumber != 0;
            }

            result = dpValue;
            return true;
        }

        internal override (bool, object, object) GetChange(TuyaDevice tuyaDevice)
        {
            var valueTuple = base.GetChange(tuyaDevice);

            // CurrentValueStatusIgnoreCount is set to 1 only when the base reports a change and
            // the product id matches. The tuple is returned unchanged either way.
            if (valueTuple.Item1 && tuyaDevice.ProductId == "jutTAkekSaIvLkun") //Bulb -- To get color changes to display because backend is limited.
                CurrentValueStatusIgnoreCount = 1;

            return valueTuple;
        }

    }
}
