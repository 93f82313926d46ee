/*
 * Computes MD5 digests and returns them as lowercase hex, through HexStrings, or as Base64; the
 * string overloads hash the UTF-8 bytes of the text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TuyaSmart.Util
{
    public static class MD5Util
    {
        /// <summary>
        /// C# MD5哈希
        /// </summary>
        /// <param name="source">需要计算哈希的字节数组</param>
        public static string GetMD5HexString(byte[] source)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The 16-byte digest becomes 32 hex characters.
                string result = HexStrings.BytesToHexString(md5.ComputeHash(source));
                return result;
            }
        }
        public static string GetMD5HexString(string inputStr)
        {
            return GetMD5HexString(Encoding.UTF8.GetBytes(inputStr));
        }
        public static string GetMD5Base64String(string inputStr)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The 16 digest bytes encode to 24 Base64 characters, ending in "==" padding.
                string result = Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(inputStr)));
                return result;
            }
        }
    }
}
