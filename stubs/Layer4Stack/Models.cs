// Stand-in for the Layer4Stack TCP library, which no package registry here serves: only the members
// that TuyaSmart's device link calls. Written from those callers.
using System.Threading;

namespace Layer4Stack.Models
{
    /// <summary>
    /// Where a client connects, and the token that ends its connection.
    /// </summary>
    public class ClientConfig
    {
        public string IpAddress { get; protected set; }

        public int Port { get; protected set; }

        public CancellationToken CancellationToken { get; protected set; }
    }

    /// <summary>
    /// What a client's event handler learns of the connection.
    /// </summary>
    public class ClientInfo
    {
        public ClientInfo(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; private set; }
    }

    /// <summary>
    /// One message received or sent.
    /// </summary>
    public class DataContainer
    {
        public byte[] Payload { get; set; }
    }
}
