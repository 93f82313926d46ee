// Stand-in for the Layer4Stack TCP library, which no package registry here serves: a TCP client
// that connects without blocking its caller, splits what it receives into messages through a data
// processor and reports each step to its event handler, as TuyaDevice uses it.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Layer4Stack.DataProcessors.Interfaces;
using Layer4Stack.Handlers.Interfaces;
using Layer4Stack.Models;
using Layer4Stack.Services.Interfaces;

namespace Layer4Stack.Handlers.Interfaces
{
    public interface IClientEventHandler
    {
        void HandleClientConnected(IClientService senderObj, ClientInfo info);

        void HandleClientConnectionFailure(IClientService senderObj, ClientInfo info);

        void HandleClientDisconnected(IClientService senderObj, ClientInfo info);

        void HandleReceivedData(IClientService senderObj, DataContainer data);

        void HandleSentData(IClientService senderObj, DataContainer data);
    }
}

namespace Layer4Stack.Services.Interfaces
{
    public interface IClientService
    {
        bool Connected { get; }

        void Connect();

        void Disconnect();

        bool Send(byte[] data);
    }
}

namespace Layer4Stack.Services
{
    public class TcpClientService : IClientService
    {
        private readonly IDataProcessorProvider dataProcessorProvider;
        private readonly IClientEventHandler eventHandler;
        private readonly object connectionLock = new object();
        private TcpClient tcpClient;
        private IDataProcessor dataProcessor;

        protected ClientConfig ClientConfig { get; private set; }

        public TcpClientService(IDataProcessorProvider dataProcessorProvider, IClientEventHandler eventHandler, ClientConfig clientConfig)
        {
            this.dataProcessorProvider = dataProcessorProvider;
            this.eventHandler = eventHandler;
            ClientConfig = clientConfig;
        }

        public bool Connected
        {
            get
            {
                var client = tcpClient;
                return client != null && client.Connected;
            }
        }

        /// <summary>
        /// Starts a connection and returns at once; the event handler hears whether it succeeded.
        /// </summary>
        public void Connect()
        {
            _ = ConnectAsync();
        }

        private async Task ConnectAsync()
        {
            var info = new ClientInfo(ClientConfig.CancellationToken);
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(ClientConfig.IpAddress, ClientConfig.Port, info.CancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                client.Dispose();
                eventHandler.HandleClientConnectionFailure(this, info);
                return;
            }

            var processor = dataProcessorProvider.GetProcessor();
            TcpClient previous;
            lock (connectionLock)
            {
                previous = tcpClient;
                tcpClient = client;
                dataProcessor = processor;
            }
            previous?.Dispose();

            eventHandler.HandleClientConnected(this, info);
            await ReceiveAsync(client, processor, info).ConfigureAwait(false);
        }

        private async Task ReceiveAsync(TcpClient client, IDataProcessor processor, ClientInfo info)
        {
            var buffer = new byte[8192];
            try
            {
                var stream = client.GetStream();
                int length;
                while ((length = await stream.ReadAsync(buffer, 0, buffer.Length, info.CancellationToken).ConfigureAwait(false)) > 0)
                {
                    processor.ProcessReceivedRawData(buffer, length);
                    byte[] message;
                    while ((message = processor.GetNewData()) != null)
                    {
                        eventHandler.HandleReceivedData(this, new DataContainer { Payload = message });
                    }
                }
            }
            catch (Exception)
            {
                // The socket was closed or the token cancelled: either ends the connection.
            }
            Close(client, info);
        }

        public void Disconnect()
        {
            Close(tcpClient, new ClientInfo(ClientConfig.CancellationToken));
        }

        /// <summary>
        /// Closes the connection once; only the first close of a connection is reported.
        /// </summary>
        private void Close(TcpClient client, ClientInfo info)
        {
            lock (connectionLock)
            {
                if (client == null || tcpClient != client)
                {
                    return;
                }
                tcpClient = null;
                dataProcessor = null;
            }
            client.Dispose();
            eventHandler.HandleClientDisconnected(this, info);
        }

        public bool Send(byte[] data)
        {
            TcpClient client;
            IDataProcessor processor;
            lock (connectionLock)
            {
                client = tcpClient;
                processor = dataProcessor;
            }
            if (client == null || !client.Connected)
            {
                return false;
            }
            try
            {
                var bytes = processor.FilterSendData(data);
                lock (client)
                {
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
                eventHandler.HandleSentData(this, new DataContainer { Payload = bytes });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
