/*
 * Converts between byte arrays and lowercase hexadecimal strings, two digits per byte.
 */
using System.Linq;

namespace TuyaSmart.Util
{
    public class HexStrings
    {
        /// <summary>
        /// Private, leaving only the static methods.
        /// </summary>
        HexStrings() { }

        private static readonly char[] hexDigits = {
             '0', '1', '2', '3', '4', '5', '6', '7',
             '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };

        public static string BytesToHexString(byte[] buffer)
        {
            char[] chars = new char[buffer.Length * 2];
            int k = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                byte bit = buffer[i];
                // High nibble first: 0x3C becomes "3c".
                chars[k++] = hexDigits[(bit >> 4) & 0xF];
                chars[k++] = hexDigits[bit & 0xF];
            }
            return new string(chars);
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            // Reads two characters per byte; an odd trailing character is ignored, and a non-hex
            // pair makes Convert.ToByte throw a FormatException.
            return Enumerable.Range(0, hex.Length / 2)
                             .Select(x => System.Convert.ToByte(hex.Substring(x * 2, 2), 16))
                             .ToArray();
        }
    }
}
