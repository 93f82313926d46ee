/*
 * Swaps key and value, so pair (1, "a") becomes ("a", 1).
 */
using System.Collections.Generic;

namespace TuyaSmart.Util
{
    public static class KeyValuePairExts
    {
        public static KeyValuePair<TValue, TKey> Reverse<TKey, TValue>(this KeyValuePair<TKey, TValue> @this) => new KeyValuePair<TValue, TKey>(@this.Value, @this.Key);
    }
}
