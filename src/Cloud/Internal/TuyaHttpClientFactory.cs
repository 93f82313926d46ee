/*
 * Hands out HttpClient instances for cloud calls from one lazily created factory. Each client
 * takes its timeout and connection cap from a ClientConfig and sends through RetryHandler, which
 * repeats a request up to the configured count until a success status comes back.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TuyaSmart.Cloud.Config;

namespace TuyaSmart.Cloud.Internal
{
    public class TuyaHttpClientFactory
    {
        /// <summary>
        /// 用于线程安全型的单例
        /// </summary>
        protected static volatile TuyaHttpClientFactory instance;

        /// <summary>
        /// 获取单例
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static TuyaHttpClientFactory GetInstance()
        {
            // GetInstance is Synchronized, so the static method holds a lock on the type and only
            // one thread can see null and create the instance.
            if (instance == null)
            {
                instance = new TuyaHttpClientFactory();
            }

            return instance;
        }

        public HttpClient GetDefaultClient(ClientConfig clientConfig, Uri uri)
        {
            // The maximum number of connections allowed by the ServicePoint object that handles
            // the Internet connection.
            ServicePointManager.FindServicePoint(uri).ConnectionLimit = clientConfig.GetMaxConnections();

            // Each call builds a new client and handler chain. Timeout applies to the whole send
            // through RetryHandler, so it bounds all attempts together, not each one.
            return new HttpClient(new RetryHandler(new HttpClientHandler(), clientConfig))
                {Timeout = clientConfig.GetTimeout()};
        }

        public class RetryHandler : DelegatingHandler
        {
            private readonly ClientConfig clientConfig;

            public RetryHandler(HttpMessageHandler innerHandler, ClientConfig clientConfig) : base(innerHandler)
            {
                this.clientConfig = clientConfig;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                HttpResponseMessage response = null;
                // With a count of 3, up to three sends are made; a failing status is disposed and
                // retried, and the third response is returned whatever its status. A count of 0 or
                // less sends nothing and returns null. Exceptions other than TaskCanceledException
                // leave the loop at once.
                for (int i = 0; i < clientConfig.GetMaxErrorRetry(); ++i)
                {
                    // A response that is retried is released first.
                    response?.Dispose();
                    try
                    {
                        response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    }
                    // The caller's cancellation or timeout, and the last attempt's, go up to the
                    // caller.
                    catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && i < clientConfig.GetMaxErrorRetry() - 1)
                    {
                        continue;
                    }

                    if (response != null && response.IsSuccessStatusCode)
                    {
                        return response;
                    }
                }

                return response;
            }
        }
    }
}
