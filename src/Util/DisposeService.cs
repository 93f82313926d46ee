using System;

namespace TuyaSmart.Util
{
    /// <summary>
    /// Runs an owner's clean-up once: the managed action when disposing, and the unmanaged one
    /// whenever it is given. Later calls do nothing.
    /// </summary>
    public class DisposeService<T>
    {
        private readonly T owner;
        private readonly Action<T> deleteManaged;
        private readonly Action<T> deleteUnmanaged;
        private bool disposed;

        public DisposeService(T owner, Action<T> _deleteManaged, Action<T> _deleteUnmanaged = null)
        {
            this.owner = owner;
            deleteManaged = _deleteManaged;
            deleteUnmanaged = _deleteUnmanaged;
        }

        public void Dispose(bool disposing)
        {
            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
            }
            if (disposing)
            {
                deleteManaged?.Invoke(owner);
            }
            deleteUnmanaged?.Invoke(owner);
        }
    }
}
