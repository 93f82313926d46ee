using System;
using System.Collections.Generic;

namespace TuyaSmart.Util
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds an entire collection to target collection.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> target, IEnumerable<T> source)
        {
            target = target ?? throw new ArgumentNullException(nameof(target));
            // Adding a collection to itself would change it while it is being enumerated, so the
            // same instance is rejected up front.
            if (target == source) throw new ArgumentNullException(nameof(source));
            // A null source throws when enumerated, after the null check on target.
            foreach (var value in source)
            {
                target.Add(value);
            }
        }

        /// <summary>
        /// Adds an entire collection to target collection, but the target collection is cleared first.
        /// </summary>
        public static void ClearAndAddRange<T>(this ICollection<T> target, IEnumerable<T> source)
        {
            target = target ?? throw new ArgumentNullException(nameof(target));
            // Clearing first means that if source is the same instance as target, it is empty by
            // the time AddRange runs; no exception is thrown and the target simply ends up empty.
            target.Clear();
            target.AddRange(source);
        }
    }
}
