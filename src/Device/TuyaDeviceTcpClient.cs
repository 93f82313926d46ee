/*
 * Adapts the Layer4Stack TCP client service for a device connection. The config subclass carries
 * address, port and cancellation token, and the service keeps its own token and exposes its config
 * typed as the device config.
 */
using Layer4Stack.DataProcessors.Interfaces;
using Layer4Stack.Handlers.Interfaces;
using Layer4Stack.Models;
using Layer4Stack.Services;
using System.Threading;

namespace TuyaSmart.Device
{
	class TuyaDeviceClientConfig : ClientConfig
	{
		internal TuyaDeviceClientConfig(string IpAddress, int Port, CancellationToken CancellationToken)
		{
			this.IpAddress = IpAddress;
			this.Port = Port;
			this.CancellationToken = CancellationToken;
		}
	}

	class TuyaDeviceTcpClientService : TcpClientService
	{
		public CancellationToken CancellationToken { get; private set; }

		public TuyaDeviceTcpClientService(
			IDataProcessorProvider dataProcessorProvider,
			IClientEventHandler eventHandler,
			TuyaDeviceClientConfig clientConfig,
			CancellationToken CancellationToken
			) : base(dataProcessorProvider, eventHandler, clientConfig)
		{
			// Taken as a separate argument, so it may differ from the config's token.
			this.CancellationToken = CancellationToken;
		}

		/// <summary>
		/// The as cast yields null if the base holds another config type.
		/// </summary>
		public TuyaDeviceClientConfig Config => ClientConfig as TuyaDeviceClientConfig;
	}

}
