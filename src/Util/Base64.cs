using System;
using System.Text;

namespace TuyaSmart.Util
{
    public static class Base64
    {
        #region Static Methods

        /// <summary>
        /// Encodes a string as base 64
        /// </summary>
        /// <param name="toEncode">string to encode</param>
        public static string EncodeTo64(string toEncode) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(toEncode));

        /// <summary>
        /// Decodes a string as base 64
        /// </summary>
        public static string DecodeFrom64(string encodedData)
        {
            // Throws FormatException when the input is not valid Base64, for example when its
            // length is not a multiple of four.
            var encodedDataAsBytes = Convert.FromBase64String(encodedData);
            // Assumes the decoded bytes are UTF-8; invalid sequences become replacement characters
            // rather than an error.
            return Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        #endregion Static Methods
    }
}
