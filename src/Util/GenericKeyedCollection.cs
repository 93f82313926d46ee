/*
 * A keyed collection that takes each item's key from a delegate supplied at construction or set
 * later.
 */
using System;
using System.Collections.ObjectModel;

namespace TuyaSmart.Util
{
    [Serializable]
    public class GenericKeyedCollection<TKey, TItem> : KeyedCollection<TKey, TItem>
    {
        /// <summary>
        /// This delegate is left out of serialization, so after deserialization GetKeyForItem
        /// throws NullReferenceException until the delegate is set again.
        /// </summary>
        [NonSerialized]
        Func<TItem, TKey> getKeyFunc;

        protected override TKey GetKeyForItem(TItem item) => getKeyFunc.Invoke(item);

        public GenericKeyedCollection(Func<TItem, TKey> getKeyFunc) => SetGetKeyForItemFunc(getKeyFunc);

        /// <summary>
        /// Required for deserialization since we are not restoring ourselves via constructor logic.
        /// </summary>
        public GenericKeyedCollection<TKey, TItem> SetGetKeyForItemFunc(Func<TItem, TKey> getKeyFunc)
        {
            this.getKeyFunc = getKeyFunc;
            return this;
        }
    }
}
