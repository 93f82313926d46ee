// Stand-in for the HomeSeerShared library's DisposableList, which no package registry here serves:
// only what TuyaWifiBroadcast.GetUdpClients uses.
using System;
using System.Collections.Generic;

namespace HomeSeerShared.Util
{
    /// <summary>
    /// A list that owns its items: disposing the list disposes each of them.
    /// </summary>
    public class DisposableList<T> : List<T>, IDisposable where T : IDisposable
    {
        public void Dispose()
        {
            foreach (var item in this)
            {
                item?.Dispose();
            }
            Clear();
        }
    }
}
