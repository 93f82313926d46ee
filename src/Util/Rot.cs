/*
 * Applies ROT13 to ASCII letters, keeping case and leaving every other character as it is; null or
 * empty input is returned unchanged.
 */
using System.Linq;

namespace TuyaSmart.Util
{
    public static class Rot
    {
        public static string ROT13(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            return new string((from s in input.ToCharArray()
                               select s >= 'a' && s <= 'z' ? (((s + 13) > 'z')
        ? (char)(s - 13) : (char)(s + 13)) : (s >= 'A' && s <= 'Z'
        ? (((s + 13) > 'Z') ? (char)(s - 13) : (char)(s + 13)) : s)).ToArray());
        }
    }
}
