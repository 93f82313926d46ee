/*
 * Reorders an MD5 hex string: its four 8-character blocks are emitted second, first, fourth,
 * third, so blocks ABCD become BADC.
 */
using System;
using System.Text;

namespace TuyaSmart.Util
{
    public static class Md5HexUtil
    {


        public static string Md5Hex(string data)
        {
            return Md5Hex(data, false);
        }

        public static String Md5Hex(string data, bool isMd5)
        {
            // Null, empty or whitespace-only input returns the empty string without hashing.
            var result = "";
            if (!String.IsNullOrWhiteSpace(data))
            {
                if (!isMd5)
                {
                    result = MD5Util.GetMD5HexString(data);
                }
                else
                {
                    // With isMd5 the input is used as the digest itself; shorter than 32
                    // characters makes Substring throw, and anything past 32 is dropped.
                    result = data;
                }
                StringBuilder stringBuilder = new StringBuilder();

                stringBuilder.Append(result.Substring(8, 8));
                stringBuilder.Append(result.Substring(0, 8));
                stringBuilder.Append(result.Substring(24, 8));
                stringBuilder.Append(result.Substring(16, 8));

                result = stringBuilder.ToString();
            }

            return result;
        }
    }
}
