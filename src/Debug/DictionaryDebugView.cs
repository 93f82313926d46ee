/*
 * Gives the debugger a flat view of a dictionary: the constructor rejects null and keeps the
 * reference, and Items copies every key-value pair into a new array on each read.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace TuyaSmart.Debug {
    internal class DictionaryDebugView<TKey, TValue> {
        private readonly IDictionary<TKey, TValue> _dictionary;

        public DictionaryDebugView(IDictionary<TKey, TValue> dictionary) {
            if (dictionary == null) {
                throw new System.ArgumentNullException("dictionary");
            }

            _dictionary = dictionary;
        }


        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public KeyValuePair<TKey, TValue>[] Items {
            get {
                // Sizing the array from Count lets CopyTo starting at index 0 fill it exactly.
                var items = new KeyValuePair<TKey, TValue>[_dictionary.Count];
                _dictionary.CopyTo(items, 0);
                return items;
            }
        }
    }
}
