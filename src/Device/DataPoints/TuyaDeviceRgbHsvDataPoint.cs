/*
 * Colour data point holding 6 or 14 hex digits: RRGGBB, optionally followed by a four-digit hue
 * and two-digit saturation and value. Parsing applies the string length limit first, then the hex
 * check. A 6-digit value is turned into a Color and re-encoded to the full 14-digit form, while a
 * 14-digit value is kept as given. ColorToDataPoint and ColorFromDataPoint convert between Color
 * and this text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace TuyaSmart.Device.DataPoints
{
    [Serializable]
    public class TuyaDeviceRgbHsvDataPoint : TuyaDeviceStringDataPoint
    {
        internal TuyaDeviceRgbHsvDataPoint(int dataPointIndex, Dictionary<string, object> dpSchema, Dictionary<string, object> property) : base(dataPointIndex, dpSchema, property, TuyaDeviceDataPointTypeEnum.RgbHsv)
        {
        }

        internal override bool TryParse(string value, out object result)
        {
            object dpValue;

            if (base.TryParse(value, out dpValue))
            {
                var dpValueString = dpValue.ToString();

                if (Validate(dpValueString))
                {
                    // The short form is expanded, so "ff0000" becomes "ff00000000ffff".
                    if (dpValueString.Length == 6)
                    {
                        Color color;

                        if (ColorFromDataPoint(dpValueString, out color))
                        {
                            result = ColorToDataPoint(color);
                            return true;
                        }
                    }
                    else
                    {
                        result = dpValueString;
                        return true;
                    }
                }
            }

            result = null;
            return false;
        }

        internal static Boolean Validate(String value)
        {
            // The \b anchors with \A and \z reject any string that is not all hex digits.
            if (value.Length == 6 || value.Length == 14) // Value must always be 6 or 14 hex characters
                return Regex.IsMatch(value, @"\A\b[0-9a-fA-F]+\b\z"); // Contains only hex numeric characters

            return false;
        }

        /// <summary>
        /// Hue, saturation and value are all on a 0 to 255 scale. The hue sectors for red, green
        /// and blue start at 0, 85 and 171 and span about 43.
        /// </summary>
        public static String ColorToDataPoint(Color color)
        {
            var stringBuilderRgb = new StringBuilder();
            stringBuilderRgb.Append(color.R.ToString("x2"));
            stringBuilderRgb.Append(color.G.ToString("x2"));
            stringBuilderRgb.Append(color.B.ToString("x2"));


            // RGB2HSV
            var maxRgb = Math.Max(color.R, Math.Max(color.G, color.B));
            var minRgb = Math.Min(color.R, Math.Min(color.G, color.B));

            // Value is the largest channel. Black (value 0) leaves hue and saturation at 0, and a
            // grey (saturation 0) leaves hue at 0.
            double v = maxRgb;
            double h = 0, s = 0;

            if (Math.Abs(v - 0) > double.Epsilon)
            {
                // Saturation is the channel spread scaled to 255: R=200 G=100 B=100 gives
                // 255*100/200 = 127.5, written as 127.
                s = 255 * (maxRgb - minRgb) / v;

                // The hue terms use integer division before the sector offset is added, so the hue
                // is a whole number even though h is a double.
                if (Math.Abs(s - 0) > double.Epsilon)
                {
                    // Hue may come out negative here and is wrapped into 0..255. Example: pure red
                    // with some blue, R=255 G=0 B=128, gives h = -21, which becomes 235.
                    if (maxRgb == color.R) h = 0 + 43 * (color.G - color.B) / (maxRgb - minRgb);
                    else if (maxRgb == color.G) h = 85 + 43 * (color.B - color.R) / (maxRgb - minRgb);
                    else h = 171 + 43 * (color.R - color.G) / (maxRgb - minRgb);
                    if (h < 0) h += 256;
                }
            }

            // Hue stays between 0 and 214, so its four digits always start with 00, and red gives
            // 0000.
            var stringBuilderHsv = new StringBuilder();

            // H: Four hex characters
            stringBuilderHsv.Append(((int)h).ToString("x4").Substring(0, 4));

            // SV: Two hex characters
            stringBuilderHsv.Append(((int)s).ToString("x2"));
            stringBuilderHsv.Append(((int)v).ToString("x2"));
            stringBuilderRgb.Append(stringBuilderHsv);

            if (stringBuilderRgb.Length != 14) Console.WriteLine("ColorToDataPoint error, string too long: {0}", stringBuilderRgb);

            return stringBuilderRgb.ToString();
        }

        public static Boolean ColorFromDataPoint(String dataPoint, out Color color)
        {
            if (Validate(dataPoint) == false)
            {
                color = Color.Empty;
                return false;
            }

            // Only the first six digits are read, so the hue, saturation and value part of a
            // 14-digit string is ignored. FromArgb gives full opacity.
            var red = Convert.ToInt32(dataPoint.Substring(0, 2), 16);
            var green = Convert.ToInt32(dataPoint.Substring(2, 2), 16);
            var blue = Convert.ToInt32(dataPoint.Substring(4, 2), 16);

            color = Color.FromArgb(red, green, blue);
            return true;
        }
    }
}
