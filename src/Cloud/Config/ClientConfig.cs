using System;

namespace TuyaSmart.Cloud.Config
{
    /// <summary>
    /// Timeout, retry and connection settings read by TuyaHttpClientFactory.
    /// </summary>
    public class ClientConfig
    {
        /// <summary>
        /// 超时设置
        /// </summary>
        private TimeSpan timeout = new TimeSpan(0, 0, 50);

        /// <summary>
        /// 默认重复请求次数
        /// </summary>
        private int maxErrorRetry = 3;

        /// <summary>
        /// Connection limit applied to the service point for each host.
        /// </summary>
        private int maxConnections = 50;

        /// <summary>
        /// Base address, such as http://127.0.0.1:8080, that cloud calls go to instead of Tuya's
        /// cloud; null, the default, for Tuya's own.
        /// </summary>
        private string endpoint = null;

        public void SetTimeout(TimeSpan timeout)
        {
            this.timeout = timeout;
        }

        public TimeSpan GetTimeout()
        {
            return timeout;
        }

        public void SetMaxErrorRetry(int maxErrorRetry)
        {
            this.maxErrorRetry = maxErrorRetry;
        }

        public int GetMaxErrorRetry()
        {
            return maxErrorRetry;
        }

        public void SetMaxConnections(int maxConnections)
        {
            this.maxConnections = maxConnections;
        }

        public int GetMaxConnections()
        {
            return maxConnections;
        }

        public void SetEndpoint(string endpoint)
        {
            this.endpoint = endpoint;
        }

        public string GetEndpoint()
        {
            return endpoint;
        }
    }
}
