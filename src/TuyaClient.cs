/*
 * Wraps a signed HTTP API: each public call builds a RequestMessage with GetDefaultRequest, sends
 * it through DoRequest, and re-parses the result into plain dictionaries and lists with
 * ExpandJson. DoRequest drives SendRequest. SendRequest picks the endpoint and HttpClient for the
 * request type, builds the signed query string in requestToQueryStr, and turns the HTTP reply into
 * a ResponseMessage in HandleResponse. Session and Uid are shared state set by UserLogin:
 * requestToQueryStr adds the session to later requests, and DoRequest logs in again when the
 * server reports a lost session. The device registration methods combine token creation, console
 * prompts, local network polling and repeated device-list polling, and report progress through the
 * Registration events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TuyaSmart.Device;
using TuyaSmart.Util;
using System.Net.Http;
using System.Collections.Specialized;
using System.Web;
using System.Text;
using TuyaSmart.Cloud.Internal;
using TuyaSmart.Cloud.Model;
using TuyaSmart.Cloud.Config;

namespace TuyaSmart
{
    /// <summary>
    /// Class to access API calls as described at:
    /// https://github.com/TuyaInc/ThirdPartyCloudOpenAPI/blob/master/ThirdPartyCloudOpenAPI.md.
    /// </summary>
    public class TuyaClient : IDisposable
    {

        /// <summary>
        /// Runs the managed cleanup set up in the private constructor when Dispose is called.
        /// </summary>
        [NonSerialized]
        protected readonly DisposeService<TuyaClient> DisposeService;
        /// <summary>
        /// Source of the token for every request built by GetDefaultRequest and for the retry delay
        /// in DoRequest. Cancelling it on dispose aborts those in-flight calls.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// The selected value is stored in AccessKeyType and passed to the signing utility for
        /// every request.
        /// </summary>
        public enum AccessKeyTypeEnum
        {
            Cloud = 1,
            Ios = 2,
            Android = 3,
            DeviceHardware = 4
        }

        /// <summary>
        /// Fixed at construction. It is read by GetDefaultRequest and by the sign computation in
        /// requestToQueryStr.
        /// </summary>
        private readonly AccessKeyTypeEnum AccessKeyType;
        internal string AccessId { get; private set; }
        internal string AccessKey { get; private set; }
        internal string DeviceId { get; private set; }

        /// <summary>
        /// May be null. UserLogin, RequestPasswordResetCode and PasswordReset then return a
        /// NoCredentials error instead of calling into it.
        /// </summary>
        internal TuyaCredentials Credentials { get; private set; }

        /// <summary>
        /// Reads through Credentials, so it throws NullReferenceException when the client was built
        /// without credentials.
        /// </summary>
        public string AccountId {  get { return Credentials.AccountId; } }

        internal ClientConfig ClientConfig { get; private set; }

        /// <summary>
        /// Session and Uid are null until UserLogin succeeds, and they are reset to null by
        /// SetCredentials and after a password reset. While Session is blank, requestToQueryStr
        /// leaves the sid parameter off the query.
        /// </summary>
        internal string Session { get; private set; }
        internal string Uid { get; private set; }
        internal string Ecode { get; private set; }
        internal string RegionCode { get; private set; }
        internal string PartnerIdentity { get; private set; }

        /// <summary>
        /// Maps each request type to its endpoint URL and a prebuilt HttpClient. Cloud and App
        /// share the cloud endpoint, and Unknown maps to a null pair that SendRequest rejects
        /// before any lookup.
        /// </summary>
        private readonly Dictionary<RequestMessage.RequestType, KeyValuePair<string, HttpClient>> RequestToUriMap;

        /// <summary>
        /// The [REGION] placeholder is replaced with the constructor's region argument. A
        /// configured endpoint replaces both templates.
        /// </summary>
        private static string cloudEndUriTemplate = "https://a1.tuya[REGION].com/api.json";
        private static string hardwareEndUriTemplate = "https://a.gw.tuya[REGION].com/gw.json";

        /// <summary>
        /// When set, DoRequest calls this to re-authenticate after a session loss instead of
        /// UserLogin. It receives this client and the client-wide cancellation token.
        /// </summary>
        private Func<TuyaClient, CancellationToken, Task<ResponseMessage>> LoginCallback { get; set; }

        /// <summary>
        /// Progress text for the registration flows, including lines forwarded from
        /// TuyaWifiRegistration.
        /// </summary>
        public event EventHandler<string> RegistrationLogLine;
        /// <summary>
        /// Raised once per newly seen device id, together with a copy of the ids found before it.
        /// </summary>
        public event EventHandler<Tuple<string, ISet<string>>> RegistrationEvent;
        /// <summary>
        /// Carries the UDP port and the encoded SmartLink sequence. It is raised a second time with
        /// a null array once polling ends.
        /// </summary>
        public event EventHandler<Tuple<int, int[]>> RegistrationSmartLinkData;
        /// <summary>
        /// Raised when DoRequest gives up after its retries, or when a result cannot be re-parsed.
        /// </summary>
        public event EventHandler<Exception> ExceptionOccured;

        /// <summary>
        /// Every public constructor chains here, so the dispose logic and the token source exist
        /// before any request can be built.
        /// </summary>
        private TuyaClient() : base()
        {
            // The managed cleanup cancels the shared token source and then empties the endpoint
            // map.
            this.DisposeService = new DisposeService<TuyaClient>(this, _deleteManaged: (TuyaClient ps) =>
            {
                this.cancellationTokenSource.Cancel();
                this.RequestToUriMap.Clear();
                return;
            }, _deleteUnmanaged: null);
            cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Convenience overload that supplies a default ClientConfig.
        /// </summary>
        public TuyaClient(AccessKeyTypeEnum accessKeyType, string accessId, string accessKey, string region, string deviceId, TuyaCredentials credentials = null, Func<TuyaClient, CancellationToken, Task<ResponseMessage>> LoginCallback = null) :
            this(accessKeyType, accessId, accessKey, region, deviceId, credentials, new ClientConfig(), LoginCallback)
        {
        }

        /// <summary>
        /// Stores the keys and credentials, resolves the two endpoint URLs and builds the
        /// request-type map. Nothing is sent here; the session stays empty until a login.
        /// </summary>
        public TuyaClient(AccessKeyTypeEnum accessKeyType, string accessId, string accessKey, string region, string deviceId, TuyaCredentials credentials, ClientConfig config, Func<TuyaClient, CancellationToken, Task<ResponseMessage>> LoginCallback) :
            this()
        {
            AccessKeyType = accessKeyType;
            AccessId = accessId;
            AccessKey = accessKey;
            DeviceId = deviceId;
            Credentials = credentials;
            ClientConfig = config;
            this.LoginCallback = LoginCallback;

            // For example, the cloud template with region "eu" becomes a1.tuyaeu.com/api.json over
            // https. An empty region yields the bare host.
            string cloudEndUrl = cloudEndUriTemplate.Replace("[REGION]", region);
            string hardwareEndUrl = hardwareEndUriTemplate.Replace("[REGION]", region);
            // A configured endpoint overrides the region-based hosts. Trailing slashes are trimmed
            // so that "base/" and "base" both become "base/api.json" and "base/gw.json".
            if (ClientConfig.GetEndpoint() != null)
            {
                cloudEndUrl = ClientConfig.GetEndpoint().TrimEnd('/') + "/api.json";
                hardwareEndUrl = ClientConfig.GetEndpoint().TrimEnd('/') + "/gw.json";
            }

            // The HttpClient comes from a shared factory keyed by config and base URI. This client
            // does not dispose it; dispose only clears the map.
            HttpClient cloudClient = TuyaHttpClientFactory.GetInstance().GetDefaultClient(ClientConfig, new Uri(cloudEndUrl));
            HttpClient hardwareClient = TuyaHttpClientFactory.GetInstance().GetDefaultClient(ClientConfig, new Uri(hardwareEndUrl));

            RequestToUriMap = new Dictionary<RequestMessage.RequestType, KeyValuePair<string, HttpClient>>();
            RequestToUriMap.Add(RequestMessage.RequestType.Cloud, new KeyValuePair<string, HttpClient>(cloudEndUrl, cloudClient));
            RequestToUriMap.Add(RequestMessage.RequestType.Device, new KeyValuePair<string, HttpClient>(hardwareEndUrl, hardwareClient));
            // App requests reuse the cloud URL and client.
            RequestToUriMap.Add(RequestMessage.RequestType.App, new KeyValuePair<string, HttpClient>(cloudEndUrl, cloudClient)); // Not currently used
            // Unknown keeps a null URL and client. SendRequest checks for Unknown first, so this
            // entry is never used to send.
            RequestToUriMap.Add(RequestMessage.RequestType.Unknown, new KeyValuePair<string, HttpClient>(null, null));

            // RegionCode starts as "AZ". The registration methods pass it on to
            // TuyaWifiRegistration.
            Session = null;
            Uid = null;
            RegionCode = "AZ";
        }

        /// <summary>
        /// Delegates to DisposeService with the managed flag set, which triggers the cancellation
        /// and map clearing set up in the constructor.
        /// </summary>
        public void Dispose()
        {
            DisposeService.Dispose(true);
        }


 
        /// <summary>
        /// Swapping credentials also drops the session and uid, so the next request goes out
        /// without a sid. Returns this so calls can be chained.
        /// </summary>
        internal TuyaClient SetCredentials(TuyaCredentials credentials)
        {
            Credentials = credentials;
            Session = null;
            Uid = null;
            return this;
        }

        /// <summary>
        /// Builds a fresh request tied to the client-wide cancellation token, with fixed language,
        /// ttid and app version values and the configured DeviceId. API name, version and params
        /// are set by the caller.
        /// </summary>
        internal RequestMessage GetDefaultRequest()
        {
            RequestMessage request = new RequestMessage(cancellationTokenSource.Token);
            request.SetLang("en");
            request.SetTtid("ExampleSoftware");
            request.SetAppVersion("1.0");
            request.SetDeviceid(DeviceId);

            // Every branch, including default, sets the same os value, so AccessKeyType does not
            // change the outcome here.
            switch (AccessKeyType)
            {
                case AccessKeyTypeEnum.Ios:
                    request.SetOs("ExampleTuyaPlugin");
                    break;
                case AccessKeyTypeEnum.Android:
                    request.SetOs("ExampleTuyaPlugin");
                    break;
                case AccessKeyTypeEnum.Cloud:
                    request.SetOs("ExampleTuyaPlugin");
                    break;
                default:
                    request.SetOs("ExampleTuyaPlugin");
                    break;
            }
            return request;
        }

        /// <summary>
        /// Sends a request, re-authenticates once per session loss, and retries thrown exceptions.
        /// Server-side error responses other than session loss are returned as they are, without a
        /// retry.
        /// </summary>
        internal async Task<ResponseMessage> DoRequest(RequestMessage request)
        {
            // The post-decrement below yields 4, 3, 2, 1 and then 0. The fifth exception therefore
            // ends the loop: at most five attempts with four one-second waits between them.
            int retryCount = 4;

            while (true)
            {
                try
                {
                    // SendRequest rebuilds the query each time, so a retried request picks up any
                    // session set by a re-login in between.
                    ResponseMessage response = await this.SendRequest(request).ConfigureAwait(false);
                    if (response.IsSuccessful()) return response;
                    String errorCode = response.GetErrorCode();
                    String errorMsg = response.GetErrorMsg();

                    // Login calls themselves are excluded, so a session loss reported by the login
                    // API cannot trigger another login and recurse.
                    if ((!request.GetApi().EndsWith(".login", StringComparison.InvariantCultureIgnoreCase)) && errorCode == "USER_SESSION_LOSS")
                    {
                        // Reauthenticate
                        if (LoginCallback != null)
                        {
                            // The callback result replaces response. If it fails, that failure is
                            // what the caller receives.
                            response = await LoginCallback.Invoke(this, cancellationTokenSource.Token).ConfigureAwait(false);
                        }
                        else
                        {
                            response = await this.UserLogin().ConfigureAwait(false);
                        }

                        // After a successful re-login the loop resends the same request with the
                        // new session. The retry counter is not touched.
                        if (response.IsSuccessful())
                        {
                            continue;
                        }

                       // Re-login failed, so its error response is returned in place of the
                       // original session-loss error.
                       return response;
                    }

                    // Non-session errors are only written to the console and returned. The caller
                    // inspects the error code.
                    Console.WriteLine(errorCode + ":" + errorMsg);

                    return response;
                }
                catch (Exception e)
                {
                    // Exceptions from sending, from HandleResponse parsing, or from the login path
                    // all land here.
                    int retriesLeft = retryCount--;
                    if (retriesLeft <= 0)
                    {
                        this.ExceptionOccured?.Invoke(this, e);
                        return ResponseMessage.GetErrorResponse("Exception", e.Message);
                    }

                    //  wait and retry
                    try
                    {
                        // The wait uses the client-wide token, so disposing the client during the
                        // pause stops the retries.
                        await Task.Delay(1000, cancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        // Cancellation during the wait rethrows the exception that caused the
                        // retry, not the cancellation.
                        throw (e);
                    }
                }
            }            
        }

        /// <summary>
        /// tuya.m.country.list
        /// </summary>
        /// <returns>List<Dictionary<String,Object>> result</returns>
        public async Task<ResponseMessage> GetCountryList()
        {
            // The other public query methods follow the same shape: default request, API name and
            // version, DoRequest, then a re-parse of the result on success.
            RequestMessage request = GetDefaultRequest();
            request.SetApi("tuya.m.country.list");
            request.SetApiVersion("1.0");
            ResponseMessage response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    // GetResult is turned back into JSON text and deserialized as a list of
                    // dictionaries, then ExpandJson parses nested JSON values. A shape mismatch
                    // throws into the catch below.
                    response.SetResult(ExpandJson(JsonConvert.DeserializeObject<List<Dictionary<String, Object>>>(response.GetResult().ToString())));
                }
                catch(Exception e)
                {
                    // result is likely a json string.   
                    this.ExceptionOccured?.Invoke(this, e);
                    return ResponseMessage.GetErrorResponse("Exception", e.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// tuya.m.user.passwd.login
        /// </summary>
        /// <returns></returns>
        public async Task<ResponseMessage> UserLogin()
        {
            // Without credentials no network call is made. DoRequest still returns this error
            // response when it re-authenticates.
            if (Credentials == null)
            {
                return ResponseMessage.GetErrorResponse("NoCredentials", "No credentials have been supplied to allow login");
            }

            // The login request itself is built and sent by the credentials object, which receives
            // this client.
            ResponseMessage response = await Credentials.UserLogin(this).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                Dictionary<String, Object> resultDictionary;
                try
                {
                    // If the result is not a JSON object, the exception is reported through
                    // ExceptionOccured and converted to an error response, and no session is
                    // stored.
                    resultDictionary = ExpandJson(JsonConvert.DeserializeObject<Dictionary<String, Object>>(response.GetResult().ToString()));
                }
                catch(Exception e)
                {
                    // result is likely a json string.   
                    this.ExceptionOccured?.Invoke(this, e);
                    return ResponseMessage.GetErrorResponse("Exception", e.Message);
                }
                // These lookups sit outside the try, so a result lacking sid, uid, ecode or
                // partnerIdentity raises KeyNotFoundException to the caller. From DoRequest's
                // re-login path, that exception goes into its retry branch.
                Session = resultDictionary["sid"].ToString();
                Uid = resultDictionary["uid"].ToString();
                Ecode = resultDictionary["ecode"].ToString();
                PartnerIdentity = resultDictionary["partnerIdentity"].ToString();
                response.SetResult(resultDictionary);
            }
            return response;
        }

        /// <summary>
        /// tuya.m.user.password.reset.request
        /// </summary>
        /// <returns></returns>
        public async Task<ResponseMessage> RequestPasswordResetCode()
        {
            if (Credentials == null)
            {
                return ResponseMessage.GetErrorResponse("NoCredentials", "No credentials have been supplied to allow a password reset code to be sent");
            }

            // The response is passed through unchanged. No result re-parsing or session change
            // happens here.
            ResponseMessage response = await Credentials.RequestPasswordResetCode(this).ConfigureAwait(false);

            return response;
        }

        /// <summary>
        /// Resets the password using a previously requested reset code.
        /// </summary>
        /// <returns></returns>
        public async Task<ResponseMessage> PasswordReset(string newPassword, string passwordResetCode)
        {
            if (Credentials == null)
            {
                return ResponseMessage.GetErrorResponse("NoCredentials", "No credentials have been supplied to allow a password reset");
            }

            // Local state changes only after the server accepts the reset code. A failed reset
            // leaves the session and stored password as they were.
            ResponseMessage response = await Credentials.PasswordReset(this, newPassword, passwordResetCode).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                // Force a logout and then a re-login since the current one is not valid any more.
                this.Session = null;
                // The stored password is updated before logout, so later logins through
                // Credentials have the new password available. The logout's own response is
                // ignored.
                this.Uid = null;
                this.Credentials.Password = newPassword;
                await this.Credentials.UserLogout(this).ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// tuya.m.device.list
        /// </summary>
        /// <returns>Dictionary<String,Object> result</returns>
        public async Task<ResponseMessage> GetDeviceList()
        {
            // The result is expected to be a JSON object. A list here would throw during
            // deserialization and come back as an Exception error response.
            RequestMessage request = GetDefaultRequest();
            request.SetApi("tuya.m.device.list");
            request.SetApiVersion("1.0");
            ResponseMessage response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    response.SetResult(ExpandJson(JsonConvert.DeserializeObject<Dictionary<String, Object>>(response.GetResult().ToString())));
                }
                catch(Exception e)
                {
                    // result is likely a json string.   
                    this.ExceptionOccured?.Invoke(this, e);
                    return ResponseMessage.GetErrorResponse("Exception", e.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// tuya.m.device.get
        /// </summary>
        /// <returns>Dictionary<String,Object> result</returns>
        public async Task<ResponseMessage> GetDeviceData(string deviceId)
        {
            RequestMessage request = GetDefaultRequest();
            request.SetApi("tuya.m.device.get");
            request.SetApiVersion("2.0");

            // devId is the only parameter. GetDeviceUpgrade and RequestDeviceReset send the same
            // single-key payload under different API names.
            Dictionary<String, Object> jsonParams = new Dictionary<String, Object>();
            jsonParams.Add("devId", deviceId);
            request.SetParams(jsonParams);
            ResponseMessage response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    response.SetResult(ExpandJson(JsonConvert.DeserializeObject<Dictionary<String, Object>>(response.GetResult().ToString())));
                }
                catch(Exception e)
                {
                    // result is likely a json string.   
                    this.ExceptionOccured?.Invoke(this, e);
                    return ResponseMessage.GetErrorResponse("Exception", e.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// tuya.m.device.upgrade.info
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public async Task<ResponseMessage> GetDeviceUpgrade(string deviceId)
        {
            RequestMessage request = GetDefaultRequest();
            request.SetApi("tuya.m.device.upgrade.info");
            request.SetApiVersion("1.0");

            Dictionary<String, Object> jsonParams = new Dictionary<String, Object>();
            jsonParams.Add("devId", deviceId);
            request.SetParams(jsonParams);
            ResponseMessage response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    // Unlike GetDeviceData, the upgrade info result is parsed as a list of
                    // dictionaries.
                    response.SetResult(ExpandJson(JsonConvert.DeserializeObject<List<Dictionary<String, Object>>>(response.GetResult().ToString())));
                }
                catch (Exception e)
                {
                    // result is likely a json string.   
                    this.ExceptionOccured?.Invoke(this, e);
                    return ResponseMessage.GetErrorResponse("Exception", e.Message);
                }
            }
            return response;
        }


        /// <summary>
        /// tuya.m.device.reset
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public async Task<ResponseMessage> RequestDeviceReset(string deviceId)
        {
            RequestMessage request = GetDefaultRequest();
            request.SetApi("tuya.m.device.reset");
            request.SetApiVersion("1.0");

            Dictionary<String, Object> jsonParams = new Dictionary<String, Object>();
            jsonParams.Add("devId", deviceId);
            request.SetParams(jsonParams);
            ResponseMessage response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    response.SetResult(ExpandJson(JsonConvert.DeserializeObject<Dictionary<String, Object>>(response.GetResult().ToString())));
                }
                catch (Exception e)
                {
                    // result is likely a json string.   
                    this.ExceptionOccured?.Invoke(this, e);
                    return ResponseMessage.GetErrorResponse("Exception", e.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// tuya.m.device.ref.info.list
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        public Task<ResponseMessage> GetDeviceReferenceInfoList(string productId)
        {
            // Wraps the single id in a one-element list and reuses the list overload.
            return GetDeviceReferenceInfoList(new List<string>{ productId });            
        }

        /// <summary>
        /// tuya.m.device.ref.info.list
        /// </summary>
        /// <param name="productIds"></param>
        /// <returns></returns>
        public async Task<ResponseMessage> GetDeviceReferenceInfoList(List<string> productIds)
        {
            RequestMessage request = GetDefaultRequest();
            request.SetApi("tuya.m.device.ref.info.list");
            request.SetApiVersion("1.0");

            Dictionary<String, Object> jsonParams = new Dictionary<String, Object>();
            // The list is put into the params as is. How it is serialized is up to RequestMessage.
            jsonParams.Add("productIds", productIds);
            request.SetParams(jsonParams);
            ResponseMessage response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    response.SetResult(ExpandJson(JsonConvert.DeserializeObject<List<Dictionary<String, Object>>>(response.GetResult().ToString())));
                }
                catch (Exception e)
                {
                    // result is likely a json string.   
                    this.ExceptionOccured?.Invoke(this, e);
                    return ResponseMessage.GetErrorResponse("Exception", e.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// tuya.m.device.token.create
        /// </summary>
        /// <param name="timeZone"></param>
        /// <returns></returns>
        private async Task<ResponseMessage> MobileDeviceTokenCreate(string timeZone)
        {
            // Creates the registration token. Its result dictionary must hold token and secret,
            // which both registration modes read by key.
            RequestMessage request = GetDefaultRequest();
            request.SetApi("tuya.m.device.token.create");
            request.SetApiVersion("1.0");

            Dictionary<String, Object> jsonParams = new Dictionary<String, Object>();
            jsonParams.Add("timeZone", timeZone);
            request.SetParams(jsonParams);
            ResponseMessage response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    response.SetResult(ExpandJson(JsonConvert.DeserializeObject<Dictionary<String, Object>>(response.GetResult().ToString())));
                }
                catch (Exception e)
                {
                    // result is likely a json string.   
                    ExceptionOccured?.Invoke(this, e);
                    return ResponseMessage.GetErrorResponse("Exception", e.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// 	tuya.m.device.list.token
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private async Task<ResponseMessage> MobileDeviceListToken(string token)
        {
            // Lists the devices that have registered with the given token.
            // WaitForDeviceRegistration polls this until enough devices appear.
            RequestMessage request = GetDefaultRequest();
            request.SetApi("tuya.m.device.list.token");
            request.SetApiVersion("1.0");

            Dictionary<String, Object> jsonParams = new Dictionary<String, Object>();
            jsonParams.Add("token", token);
            request.SetParams(jsonParams);
            ResponseMessage response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    response.SetResult(ExpandJson(JsonConvert.DeserializeObject<List<Dictionary<String, Object>>>(response.GetResult().ToString())));
                }
                catch (Exception e)
                {
                    // result is likely a json string.   
                    ExceptionOccured?.Invoke(this, e);
                    return ResponseMessage.GetErrorResponse("Exception", e.Message);
                }
            }
            return response;
        }

        /// <summary>
        /// 	DeviceRegisterAccessPointMode
        /// </summary>
        /// <param name="timeZone"></param>
        /// <param name="ssid"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public async Task<int> DeviceRegisterAccessPointMode(string timeZone, string ssid, string password, CancellationToken cancellationToken)
        {
            #region Create Token
            // Returns -1 on any failure or cancellation, or when the user presses X. Otherwise it
            // returns the number of devices found, from 0 to 1. The order is: token, then join the
            // device access point, send the Wi-Fi settings, rejoin the home network, and poll for
            // registration.
            ResponseMessage response = await MobileDeviceTokenCreate(timeZone).ConfigureAwait(false);
            if (!response.IsSuccessful())
            {
                return -1;
            }
            // Checked before the token result is read, so a cancelled run returns -1 even if the
            // token was created.
            if (cancellationToken.IsCancellationRequested)
            {
                return -1;
            }
            Dictionary<String, Object> result = (Dictionary<String, Object>)response.GetResult();
            string token = result["token"].ToString();
            string secret = result["secret"].ToString();
            RegistrationLogLine?.Invoke(this, string.Format("Cloud device registration token created successfully"));
            #endregion

            // Snapshot of the current address and gateway. WaitForNetworkChange compares against
            // it to detect that the user joined the device's access point.
            Tuple<IPAddress, IPAddress> currentNetwork = GetLocalNetworkInformation();

            RegistrationLogLine?.Invoke(this, string.Format("Connect to device access point (e.g. SmartLife_XXX) then press [enter] to continue or [x] to cancel"));
            // Waits for Enter, or for an automatic change of network, before talking to the
            // device. X or cancellation aborts with -1.
            if(!await WaitForNetworkChange(currentNetwork, cancellationToken).ConfigureAwait(false))
            {
                return -1;
            }

            #region Find Device Access Point
            // Taken while on the device's access point. It becomes the baseline for detecting the
            // switch back to the home Wi-Fi.
            Tuple<IPAddress, IPAddress> deviceNetwork = this.GetLocalNetworkInformation();
            #endregion

            #region Device Registration
            // The log handler forwards the registration helper's lines to this client's
            // RegistrationLogLine subscribers.
            TuyaWifiRegistration tuyaWifiRegistration = new TuyaWifiRegistration();
            tuyaWifiRegistration.RegistrationLogLine += TuyaWifiRegistration_RegistrationLogLine;
            // The send status is only logged. The flow continues to the network wait and polling
            // even when registrationOkay is false.
            bool registrationOkay = await tuyaWifiRegistration.RegisterWifi(RegionCode, token, secret, ssid, password, cancellationToken).ConfigureAwait(false);
            RegistrationLogLine?.Invoke(this, string.Format("RegisterWifi send status={0}", registrationOkay));

            RegistrationLogLine?.Invoke(this, string.Format("Connect to '{0}' then press [enter] to continue or [x] to cancel", ssid));
            // Polling can only reach the cloud once the machine is back on a network with internet
            // access, so this second wait comes before WaitForDeviceRegistration.
            if (!await WaitForNetworkChange(deviceNetwork, cancellationToken).ConfigureAwait(false))
            {
                return -1;
            }
            // Expects exactly one device in this mode.
            return await WaitForDeviceRegistration(token, 1, cancellationToken).ConfigureAwait(false);
            #endregion
        }

        /// <summary>
        /// Returns -1 on token failure, cancellation during the delayed polling, or a broadcast
        /// result of 0. Otherwise it returns the count from WaitForDeviceRegistration. Polling runs
        /// in a background task while the SmartLink data is broadcast in the foreground.
        /// </summary>
        public async Task<int> DeviceRegisterSmartLinkMode(string timeZone, string ssid, string password, int countExpected, CancellationToken cancellationToken, bool broadcast = true)
        {
            #region Create Token
            ResponseMessage response = await MobileDeviceTokenCreate(timeZone).ConfigureAwait(false);
            if (!response.IsSuccessful())
            {
                return -1;
            }
            Dictionary<String, Object> result = (Dictionary<String, Object>)response.GetResult();
            string token = result["token"].ToString();
            string secret = result["secret"].ToString();
            RegistrationLogLine?.Invoke(this, string.Format("Cloud device registration token created successfully"));
            #endregion

            #region Device Registration
            TuyaWifiRegistration tuyaWifiRegistration = new TuyaWifiRegistration();
            tuyaWifiRegistration.RegistrationLogLine += TuyaWifiRegistration_RegistrationLogLine;

            // Encodes region, token, secret, SSID and password into the sequence that is sent over
            // UDP. The same array is used by the event and by the broadcast below.
            int[] sequenceAmplitude = TuyaWifiRegistration.SmartLinkEncode(RegionCode, token, secret, ssid, password);
            // Lets subscribers transmit the sequence themselves, which matters when broadcast is
            // false.
            RegistrationSmartLinkData?.Invoke(this, new Tuple<int,int[]>(tuyaWifiRegistration.UdpSmartLinkConfigurationPort, sequenceAmplitude));


            // Started before broadcasting, so polling runs alongside it. The 15-second head start
            // gives devices time to receive the settings before the first list query.
            Task<int> registrationTask = Task.Run(async () =>
            {
                try
                {
                    // A cancellation during this delay or during polling surfaces as
                    // TaskCanceledException, and the task returns -1.
                    await Task.Delay(15000, cancellationToken).ConfigureAwait(false);                    
                    int discoveredDevice = await WaitForDeviceRegistration(token, countExpected, cancellationToken).ConfigureAwait(false);
                    // The second raise with a null array tells subscribers that polling has ended
                    // and transmitting can stop.
                    RegistrationSmartLinkData?.Invoke(this, new Tuple<int, int[]>(tuyaWifiRegistration.UdpSmartLinkConfigurationPort, null));
                    return discoveredDevice;
                }
                catch (TaskCanceledException)
                {
                    return -1;
                }
            });
            #endregion

            #region Broadcast
            // With broadcast off, the method simply awaits the polling task, and transmitting is
            // left to RegistrationSmartLinkData subscribers.
            if (broadcast)
            {
                // A result of 0 returns -1 right away without awaiting registrationTask. That task
                // keeps polling until its own time limit, count or cancellation ends it.
                if (await TuyaWifiBroadcast.BroadcastSmartLink(sequenceAmplitude, tuyaWifiRegistration.UdpSmartLinkConfigurationPort, cancellationToken, RegistrationLogLine).ConfigureAwait(false) == 0)
                {
                    return -1;
                }
            }
            #endregion

            // Reached after broadcasting finishes, or straight away when broadcast is false.
            return await registrationTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Forwards the helper's log lines with the helper as sender.
        /// </summary>
        private void TuyaWifiRegistration_RegistrationLogLine(object sender, string logLine)
        {
            RegistrationLogLine?.Invoke(sender, logLine);
        }

        /// <summary>
        /// Polls the token's device list until countExpected distinct ids are seen, 180 seconds
        /// pass, X is pressed, or cancellation occurs. It returns -1 if any API call fails,
        /// otherwise the number of distinct devices found.
        /// </summary>
        private async Task<int> WaitForDeviceRegistration(string token, int countExpected, CancellationToken cancellationToken)
        {
            #region Device Registration
            // Duplicate ids across polls are filtered through alreadyFoundDevices, so each device
            // is reported once.
            RegistrationLogLine?.Invoke(this, string.Format("Waiting for up to three minutes for devices to register with Tuya cloud."));
            DateTime utcStart = DateTime.UtcNow;
            HashSet<string> alreadyFoundDevices = new HashSet<string>();
            // The loop runs while not cancelled, under 180 seconds have passed and no X has been
            // pressed. A waiting key is read only then; reading it uses it up, so it never
            // reaches WaitForNetworkChange.
            while (!cancellationToken.IsCancellationRequested &&
                    (Math.Abs((DateTime.UtcNow - utcStart).TotalSeconds) < 180) &&
                    (!Console.KeyAvailable || Console.ReadKey(true).Key != ConsoleKey.X))
            {
                // Each pass makes at least one list request. Passes that find new devices loop
                // again without the 8-second delay.
                ResponseMessage response = await MobileDeviceListToken(token).ConfigureAwait(false);
                if (!response.IsSuccessful())
                {
                    return -1;
                }
                // A cancellation between polls returns what was found so far rather than -1.
                if (cancellationToken.IsCancellationRequested)
                {
                    return alreadyFoundDevices.Count;
                }
                List<Dictionary<String, Object>> list = (List<Dictionary<String, Object>>)response.GetResult();
                // No new entries is judged by count alone: if the list is no longer than the set
                // of known ids, the method waits and polls again.
                if (list.Count <= alreadyFoundDevices.Count)
                {
                    RegistrationLogLine?.Invoke(this, alreadyFoundDevices.Count < 1 ? "No device registered yet" : "Waiting for additional devices to register");
                    try
                    {
                        // Cancellation during the wait breaks out of the loop, so the method still
                        // logs and returns the count.
                        await Task.Delay(8000, cancellationToken).ConfigureAwait(false); // Delay a while before checking again
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
                else
                {
                    // Example: with countExpected 2, the first poll lists id1 only.
                    // RegistrationEvent fires with (id1, {}), the count becomes 1, and the loop
                    // polls again at once. The next poll lists id1 and id2, and only id2 raises an
                    // event, with the set {id1}.
                    foreach (Dictionary<String, Object> device in list)
                    {
                        string id = device["id"].ToString();
                        if (!alreadyFoundDevices.Contains(id))
                        {
                            #region Registration Event
                            // The set passed out is a copy taken before the new id is added, so
                            // subscribers see only the earlier devices and cannot change the
                            // tracking set.
                            RegistrationEvent?.Invoke(this, new Tuple<string, ISet<string>>(id, new HashSet<string>(alreadyFoundDevices)));
                            alreadyFoundDevices.Add(id);
                            #endregion
                            string productId = device["productId"].ToString();
                            string verSw = device["verSw"].ToString();
                            RegistrationLogLine?.Invoke(this, string.Format("Device registration successful.  DevId={0}, ProductId={1}, SofwareVersion={2}", id, productId, verSw));

                            // Fetches full device data only for the name log line. A failure here
                            // aborts the whole wait with -1, even if devices were already found.
                            response = await GetDeviceData(id).ConfigureAwait(false);
                            if (!response.IsSuccessful())
                            {
                                return -1;
                            }
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return alreadyFoundDevices.Count;
                            }
                            Dictionary<string, object> result = (Dictionary<string, object>)response.GetResult();
                            RegistrationLogLine?.Invoke(this, string.Format("Device name={0}", result["name"]));
                        }
                    }
                    // The count check runs only after a pass that found more entries, so a
                    // countExpected of 0 still waits for at least one list entry.
                    if (alreadyFoundDevices.Count >= countExpected)
                    {
                        // We found them all, so we are done
                        break;
                    }
                }
            }
            // Writes a line break to end the progress output, whatever the exit reason.
            RegistrationLogLine?.Invoke(this, Environment.NewLine);
            return alreadyFoundDevices.Count;
            #endregion
        }

        /// <summary>
        /// Reads the default interface's IPv4 address and gateway as a pair (address, gateway).
        /// Either may be null, and WaitForNetworkChange skips such readings.
        /// </summary>
        private Tuple<IPAddress, IPAddress> GetLocalNetworkInformation()
        {
            NetworkInterface networkInterface = NetworkInterfaces.GetDefaultInterface();
            IPAddress ipV4Address = NetworkInterfaces.GetDefaultIPV4Address(networkInterface);
            IPAddress ipV4Gateway = NetworkInterfaces.GetDefaultIPV4Gateway(networkInterface);
            return new Tuple<IPAddress, IPAddress>(ipV4Address, ipV4Gateway);
        }

        /// <summary>
        /// Returns true on Enter or on a detected network change, and false on X or cancellation.
        /// Other keys are read and discarded. It checks about every 100 ms.
        /// </summary>
        private async Task<bool> WaitForNetworkChange(Tuple<IPAddress, IPAddress> currentNetwork, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Reading the key only when one is waiting keeps the loop from blocking, so
                    // network checks continue between key presses.
                    if (Console.KeyAvailable)
                    {
                        ConsoleKey readkey = Console.ReadKey(true).Key;
                        if (readkey == ConsoleKey.X)
                        {
                            return false;
                        }
                        else if (readkey == ConsoleKey.Enter)
                        {
                            return true;
                        }
                    }
                    Tuple<IPAddress, IPAddress> newdeviceNetwork = GetLocalNetworkInformation();

                    // Readings with a missing address or gateway are ignored, which covers the gap
                    // while the machine is between networks.
                    if (newdeviceNetwork.Item1 != null && newdeviceNetwork.Item2 != null)
                    {
                        // A change in either the address or the gateway counts. For example, a
                        // baseline (A1, G1) followed by a reading (A2, G2) after joining the
                        // access point returns true.
                        if (!newdeviceNetwork.Item1.Equals(currentNetwork.Item1) || !newdeviceNetwork.Item2.Equals(currentNetwork.Item2))
                        {
                            RegistrationLogLine?.Invoke(this, string.Format("Network change detected.  Auto continuing..."));
                            // The 2-second pause after a change lets the new connection settle
                            // before the caller starts sending. A cancellation here ends with
                            // false.
                            await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                            return true;
                        }
                    }
                    // A cancellation during this short sleep breaks out of the loop and returns
                    // false.
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Expands each dictionary in place and returns the same list instance.
        /// </summary>
        internal static List<Dictionary<string, object>> ExpandJson(List<Dictionary<string, object>> jsonList)
        {
            foreach (Dictionary<string, object> jsonDictionary in jsonList)
            {
                ExpandJson(jsonDictionary);
            }
            return jsonList;
        }

        /// <summary>
        /// Turns values that hold JSON text into real lists and dictionaries, recursively, in
        /// place. Values that fail to parse are removed. Other values, including nulls and plain
        /// strings, are left unchanged.
        /// </summary>
        internal static Dictionary<string, object> ExpandJson(Dictionary<string, object> jsonDictionary)
        {
            // Iterating a copy of the keys lets the loop replace and remove entries while it runs.
            foreach (string key in new List<string>(jsonDictionary.Keys))
            {
                object value = jsonDictionary[key];
                if (value != null)
                {
                    // ToString on a nested JSON token gives its JSON text, and a plain string is
                    // itself. Both kinds of value go through the same checks.
                    string stringValue = value.ToString();
                    try
                    {
                        // Only text starting exactly with "[" or "{" is touched, so leading
                        // whitespace leaves the value as it is.
                        if (stringValue.StartsWith("[", StringComparison.InvariantCulture))
                        {
                            // A colon outside quotes marks an array of objects, which is parsed
                            // and expanded. "[1,2]" or "[\"a:b\"]" has none, so it becomes a
                            // List<object> whose items are not expanded further.
                            if (StringContainsCharacterOutsideOfQuotes(stringValue, ':'))
                            {
                                // Array with keys making it a dictionary
                                jsonDictionary[key] = ExpandJson(JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(stringValue));
                            }
                            else
                            {
                                // It is simple enough to be parsed as is
                                jsonDictionary[key] = JsonConvert.DeserializeObject<List<object>>(stringValue);
                            }
                        }
                        else if (stringValue.StartsWith("{", StringComparison.InvariantCulture))
                        {
                            // Dictionary
                            jsonDictionary[key] = ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(stringValue));
                        }
                    }
                    catch (JsonException) {
                        // Not parsable, so remove to avoid confusion downstream
                        jsonDictionary.Remove(key);
                    }
                }
            }
            // Returns the same instance it was given, so callers can use the result inline.
            return jsonDictionary;
        }

        /// <summary>
        /// Scans left to right, flipping a quote flag at each double quote, and reports the first
        /// match seen while the flag is off. Escaped quotes flip the flag too. For "[{\"k\":1}]",
        /// the colon follows the closing quote of k and returns true.
        /// </summary>
        private static bool StringContainsCharacterOutsideOfQuotes(string value, char match)
        {
            bool inQuote = false;
            foreach (char c in value)
            {
                if (c == match && !inQuote)
                {
                    return true;
                }
                if (c == '"')
                {
                    // Flips the flag after the match test, so the quote character itself is never
                    // treated as inside.
                    inQuote = inQuote ? false : true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends one attempt with no retry. Exceptions from GetAsync or PostAsync propagate to the
        /// caller, where DoRequest retries them. Exceptions thrown while handling the response
        /// become an Exception error response.
        /// </summary>
        public async Task<ResponseMessage> SendRequest(RequestMessage request)
        {
            // Unknown types are rejected here, before the map lookup would hand back a null URL
            // and client.
            if (request.GetRequestType() == RequestMessage.RequestType.Unknown)
            {
                return ResponseMessage.GetErrorResponse("LibraryError", "Unknown or unsupported API call");
            }
            KeyValuePair<string, HttpClient> uriHttpClientPair = RequestToUriMap[request.GetRequestType()];
            // The URL is the endpoint for the request type, then "?", then the signed parameter
            // string. API parameters travel separately as post data.
            var uri = uriHttpClientPair.Key + "?" + this.requestToQueryStr(request);
            HttpResponseMessage httpResponseMessage;
            // Empty post data means a plain GET. Otherwise the data is posted as a single form
            // field named postData.
            var postData = request.GetPostData();
            if (String.IsNullOrEmpty(postData))
            {
                httpResponseMessage = await uriHttpClientPair.Value.GetAsync(uri, request.GetCancellationToken()).ConfigureAwait(false);
            }
            else
            {
                using FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("postData", postData),
                });
                // The form content is disposed at the end of this block, after the post has
                // completed.
                httpResponseMessage = await uriHttpClientPair.Value.PostAsync(uri, content, request.GetCancellationToken()).ConfigureAwait(false);
            }
            try
            {
                // HandleResponse returns null for a non-success status or an unparsable body, and
                // that null is passed through unchanged.
                return await this.HandleResponse(request, httpResponseMessage).ConfigureAwait(false);
            }
            catch (Exception e)
            {
               return ResponseMessage.GetErrorResponse("Exception", e.Message);
            }
            finally
            {
                // Disposed in every case, once the body has been read inside HandleResponse.
                httpResponseMessage.Dispose();
            }
        }

        /// <summary>
        /// Returns a ResponseMessage only for a success status with a parsable body. Any exception
        /// in between is written to the console, and null is returned.
        /// </summary>
        public async Task<ResponseMessage> HandleResponse(RequestMessage request, HttpResponseMessage response)
        {
            // For a non-success status the body is never read.
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // The read is tied to the request's token, and the check right after it throws
                    // if cancellation arrived just as the read finished.
                    string responseJson = await response.Content.ReadAsStringAsync().WithCancellation(request.GetCancellationToken()).ConfigureAwait(false);
                    request.GetCancellationToken().ThrowIfCancellationRequested();

                    Dictionary<String, Object> responseDictionary = null;

                    // Both cases deserialize the body the same way.
                    switch(request.GetApi())
                    {
                        case "tuya.cloud.user.list":
                            {
                                responseDictionary = JsonConvert.DeserializeObject<Dictionary<String, Object>>(responseJson);
                                break;
                            }
                        default:
                            responseDictionary = JsonConvert.DeserializeObject<Dictionary<String, Object>>(responseJson);
                            break;
                    }

                    ResponseMessage responseMessage = new ResponseMessage(responseJson);
                    // The success field must parse as a bool. A missing key or another value
                    // throws into the catch below, giving null.
                    if (bool.Parse(responseDictionary["success"].ToString()))
                    {
                        responseMessage.SetSuccess(true);
                        responseMessage.SetResult(responseDictionary["result"]);
                    }
                    else
                    {
                        responseMessage.SetSuccess(false);
                        // Error responses must carry both errorMsg and errorCode. DoRequest
                        // matches errorCode against USER_SESSION_LOSS.
                        responseMessage.SetErrorMsg(responseDictionary["errorMsg"].ToString());
                        responseMessage.SetErrorCode(responseDictionary["errorCode"].ToString());
                    }
                    return responseMessage;
                }
                catch(Exception e)
                {
                    Console.WriteLine("HandleResponse exception: " + e.Message);
                    // parse result exception
                }
            }
            // Reached for a non-success status or a caught exception.
            return null;
        }

        /// <summary>
        /// Fills clientId and, once logged in, session on the request, then builds the query string
        /// in a fixed parameter order. Parameters with null or blank values are left out.
        /// </summary>
        private string requestToQueryStr(RequestMessage request)
        {
            // These setters run before the getters and GetSign below, so both see the access id
            // and current session.
            request.SetClientId(this.AccessId);
            if (!String.IsNullOrWhiteSpace(Session))
            {
                request.SetSession(this.Session);
            }

            // OrderedDictionary keeps insertion order, so parameters always appear in the order
            // listed, for example a=...&time=...&lang=... when no sid is set.
            OrderedDictionary paramMap = new OrderedDictionary();
            paramMap.Add("a", request.GetApi());
            paramMap.Add("time", request.GetTime());
            paramMap.Add("sid", request.GetSession());
            paramMap.Add("lang", request.GetLang());
            paramMap.Add("v", request.GetApiVersion()); // Version no. from tuya api (e.g. version.1.0)
            paramMap.Add("os", request.GetOs());
            paramMap.Add("deviceId", request.GetDeviceid());
            paramMap.Add("ttid", request.GetTtid());
            paramMap.Add("appVersion", request.GetAppVersion());
            paramMap.Add("clientId", request.GetClientId());
            // The sign is computed on every call, so each retry in DoRequest is signed again with
            // the request's current fields.
            paramMap.Add("sign", AtopThirdCloudMobileSignUtil.GetSign(request, this.AccessKey, AccessKeyType));
            paramMap.Add("uuid",  request.GetUuid());

            StringBuilder sb = new StringBuilder();

            foreach (DictionaryEntry kv in paramMap)
            {
                // Skipping blank values means, for example, that sid is absent before login and
                // that no empty key= pairs appear.
                if (kv.Value != null && !String.IsNullOrWhiteSpace(kv.Value.ToString()))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append('&');
                    }
                    // Keys and values are both URL-encoded, so spaces and reserved characters in
                    // values such as the API name cannot break the query.
                    sb.Append(HttpUtility.UrlEncode(kv.Key.ToString())).Append('=').Append(HttpUtility.UrlEncode(kv.Value.ToString()));
                }
            }
            return sb.ToString();
        }
    }
}
