/*
 * Holds the settings of one cloud API request and builds them up through chained setters, each of
 * which stores a value and returns the same instance. The constructor records the cancellation
 * token and stamps the message with the current time in Unix seconds. SetApi works out the request
 * type from the API name, and GetAppVersion reads that type when it is called. GetPostData turns
 * the parameter dictionary into the JSON request body, or into an empty string when there are no
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using HomeSeerShared;

using Newtonsoft.Json;

namespace TuyaSmart.Cloud.Model
{
    public class RequestMessage
    {
        #region Fields

        private readonly CancellationToken cancellationToken;
        private string api;
        private RequestType requestType;
        private string apiVersion;
        private Dictionary<string, object> parameters;
        private string sign;
        private string session;
        private string deviceid;
        private string uuid;
        private string os;
        /// <summary>
        /// Requests use "en" until SetLang replaces it.
        /// </summary>
        private string lang = "en";
        /// <summary>
        /// Unix seconds captured when the message is constructed, so a message built well before it
        /// is sent still carries the earlier time unless SetTime overrides it.
        /// </summary>
        private long time;
        private string clientId;
        private string ttid;
        private string appVersion;

        #endregion Fields

        #region Constructor

        public RequestMessage(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
            // Stays Unknown until SetApi runs, which means a message with no API name keeps
            // Unknown.
            requestType = RequestType.Unknown;
            time = GetEpochTimeInSeconds();
        }

        #endregion Constructor

        #region Enum

        /// <summary>
        /// Within this class, SetApi assigns Device or App, and the constructor assigns Unknown.
        /// </summary>
        public enum RequestType
        {
            Unknown,
            Cloud,
            Device,
            App
        }

        #endregion Enum

        #region Static Methods

        /// <summary>
        /// Subtracts the UTC Unix epoch from UtcNow, and the cast drops the fraction toward zero,
        /// so 100.9 seconds past the epoch gives 100.
        /// </summary>
        public static long GetEpochTimeInSeconds()
        {
            var currentTime = DateTime.UtcNow;
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var time = (long)(currentTime - epoch).TotalSeconds;
            return time;
        }

        #endregion Static Methods

        #region Methods

        public CancellationToken GetCancellationToken()
        {
            return cancellationToken;
        }

        /// <summary>
        /// A null or empty dictionary gives "" rather than "{}", so a request with no parameters
        /// sends no body. Otherwise the dictionary becomes compact JSON such as {"email":"x"} with
        /// no whitespace.
        /// </summary>
        public string GetPostData()
        {
            if (parameters == null || parameters.Count == 0)
            {
                return "";
            }
            return JsonConvert.SerializeObject(parameters, Formatting.None);
        }

        /// <summary>
        /// The prefix is matched ordinally and ignores case, so an API name starting with that
        /// prefix in any letter case becomes Device, and every other name becomes App. A null name
        /// is stored first and then StartsWith throws NullReferenceException.
        /// </summary>
        public RequestMessage SetApi(string api)
        {
            this.api = api;
            if (api.StartsWith("tuya.device.", StringComparison.OrdinalIgnoreCase))
            {
                requestType = RequestType.Device;
            }
            else
            {
                requestType = RequestType.App;
            }
            return this;
        }

        public string GetApi()
        {
            return api;
        }

        public RequestType GetRequestType()
        {
            return requestType;
        }

        public RequestMessage SetApiVersion(string apiVersion)
        {
            this.apiVersion = apiVersion;
            return this;
        }

        public string GetApiVersion()
        {
            return apiVersion;
        }

        public RequestMessage SetParams(Dictionary<string, object> parameters)
        {
            // Only the reference is kept, so entries the caller adds later still appear in
            // GetPostData.
            this.parameters = parameters;
            return this;
        }

        public Dictionary<string, object> GetParams()
        {
            return parameters;
        }

        public RequestMessage SetSign(string sign)
        {
            this.sign = sign;
            return this;
        }

        public string GetSign()
        {
            return sign;
        }

        public RequestMessage SetSession(string session)
        {
            this.session = session;
            return this;
        }

        public string GetSession()
        {
            return session;
        }

        public RequestMessage SetDeviceid(string deviceid)
        {
            this.deviceid = deviceid;
            return this;
        }

        public string GetDeviceid()
        {
            return deviceid;
        }

        public RequestMessage SetUuid(string uuid)
        {
            this.uuid = uuid;
            return this;
        }

        public string GetUuid()
        {
            return uuid;
        }

        public RequestMessage SetOs(string os)
        {
            this.os = os;
            return this;
        }

        public string GetOs()
        {
            return os;
        }

        public RequestMessage SetLang(string lang)
        {
            this.lang = lang;
            return this;
        }
        public string GetLang()
        {
            return lang;
        }

        public RequestMessage SetTime(long time)
        {
            // Replaces the timestamp taken in the constructor.
            this.time = time;
            return this;
        }

        public long GetTime()
        {
            return time;
        }

        public RequestMessage SetClientId(string clientId)
        {
            this.clientId = clientId;
            return this;
        }

        public string GetClientId()
        {
            return clientId;
        }

        public RequestMessage SetTtid(string ttid)
        {
            this.ttid = ttid;
            return this;
        }

        public string GetTtid()
        {
            return ttid;
        }

        public RequestMessage SetAppVersion(string appVersion)
        {
            this.appVersion = appVersion;
            return this;
        }

        public string GetAppVersion()
        {
            // The type is checked at read time, so SetApi and SetAppVersion can be called in
            // either order. For Device or Unknown messages the stored version is hidden behind
            // null.
            if (requestType != RequestType.App)
            {
                return null;
            }
            return appVersion;
        }

        public override string ToString() => new ToStringBuilder<RequestMessage>(this).ToString();

        #endregion Methods
    }
}
