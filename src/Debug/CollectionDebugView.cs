/*
 * Gives the debugger a flat view of a collection: the constructor rejects null and keeps it, and
 * Items copies it to a new array on each read.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TuyaSmart.Debug {
  internal class CollectionDebugView<T> {
    private readonly ICollection<T> _collection;

    public CollectionDebugView(ICollection<T> collection) {
      if (collection == null) {
        throw new System.ArgumentNullException("collection");
      }

      _collection = collection;
    }

    /// <summary>
    /// RootHidden shows the array's elements directly instead of an Items node.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
    public T[] Items {
      get {
        return _collection.ToArray();
      }
    }
  }
}
