// The cloud's http api, /api.json and /gw.json, as TuyaClient calls it: the api name in the query
// ("a"), the session in "sid", and the call's parameters as JSON in the form field postData.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TuyaStandIn
{
    public class Cloud
    {
        private readonly State state;
        private readonly HttpListener listener = new HttpListener();

        public string Address { get; }

        public Cloud(State state, string host, int port)
        {
            this.state = state;
            Address = "http://" + host + ":" + port + "/";
            listener.Prefixes.Add(Address);
        }

        public void Start()
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync().ConfigureAwait(false);
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            JObject answer;
            var path = context.Request.Url.AbsolutePath;
            if (path != "/api.json" && path != "/gw.json")
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            try
            {
                var parameters = new JObject();
                if (context.Request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    var postData = HttpUtility.ParseQueryString(body)["postData"];
                    if (!string.IsNullOrEmpty(postData))
                    {
                        parameters = JObject.Parse(postData);
                    }
                }
                lock (state.Lock)
                {
                    answer = Call(context.Request.QueryString["a"], context.Request.QueryString["sid"], parameters);
                }
            }
            catch (Exception e)
            {
                answer = Error("SERVER_ERROR", e.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static JObject Success(JToken result)
        {
            return new JObject { ["success"] = true, ["result"] = result };
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["success"] = false, ["errorCode"] = code, ["errorMsg"] = message };
        }

        /// <summary>
        /// The device as the cloud tells of it, a copy of its info.
        /// </summary>
        public static JObject View(Device device)
        {
            return (JObject)device.Info.DeepClone();
        }

        private JObject Call(string api, string sid, JObject p)
        {
            switch (api)
            {
                case "tuya.m.country.list":
                    return Success(state.Countries);
                case "tuya.m.user.email.token.get":
                    return EmailToken();
                case "tuya.m.user.email.register":
                    return Register(p);
                case "tuya.m.user.email.password.login":
                    return Login(p);
                case "tuya.m.user.email.code.send":
                    return SendResetCode(p);
                case "tuya.m.user.email.password.reset":
                    return ResetPassword(p);
            }

            if (sid == null || !state.Sessions.TryGetValue(sid, out var account))
            {
                return Error("USER_SESSION_LOSS", "session is lost, sign in again");
            }
            var devId = (string)p["devId"];
            var device = state.DevicesOf(account).FirstOrDefault(d => d.Id == devId);
            switch (api)
            {
                case "tuya.m.user.logout":
                    state.Sessions.Remove(sid);
                    return Success(true);
                case "tuya.m.device.list":
                    return Success(new JObject { ["devices"] = new JArray(state.DevicesOf(account).Select(View)) });
                case "tuya.m.device.get":
                    return device == null ? NoDevice(devId) : Success(View(device));
                case "tuya.m.device.upgrade.info":
                    return device == null ? NoDevice(devId) : Success(device.UpgradeInfo);
                case "tuya.m.device.reset":
                    if (device == null)
                    {
                        return NoDevice(devId);
                    }
                    device.AccountEmail = null;
                    return Success(new JObject { ["devId"] = devId });
                case "tuya.m.device.ref.info.list":
                    return Success(new JArray(((JArray)p["productIds"] ?? new JArray())
                        .Select(id => state.Devices.FirstOrDefault(d => (string)d.Info["productId"] == (string)id))
                        .Where(d => d != null)
                        .Select(d => new JObject { ["id"] = d.Info["productId"], ["schemaInfo"] = d.Info["schemaInfo"] })));
                case "tuya.m.device.token.create":
                    var token = State.NewCode("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8);
                    state.DeviceTokens[token] = account;
                    return Success(new JObject { ["token"] = token, ["secret"] = State.NewCode("abcdefghijklmnopqrstuvwxyz0123456789", 4) });
                case "tuya.m.device.list.token":
                    return Success(new JArray(state.Devices.Where(d => d.RegistrationToken != null && d.RegistrationToken == (string)p["token"])
                        .Select(d => new JObject { ["id"] = d.Id, ["productId"] = d.Info["productId"], ["verSw"] = d.Info["verSw"] })));
            }
            return Error("API_NOT_SUPPORTED", "the stand-in does not answer " + api);
        }

        private static JObject NoDevice(string devId)
        {
            return Error("DEVICE_NOT_EXISTS", "no such device on this account: " + devId);
        }

        private JObject EmailToken()
        {
            using (var rsa = RSA.Create(1024))
            {
                var key = rsa.ExportParameters(true);
                var token = Guid.NewGuid().ToString("N");
                state.EmailTokens[token] = key;
                return Success(new JObject
                {
                    ["token"] = token,
                    ["publicKey"] = Unsigned(key.Modulus).ToString(),
                    ["exponent"] = Unsigned(key.Exponent).ToString(),
                });
            }
        }

        private static BigInteger Unsigned(byte[] bigEndian)
        {
            return new BigInteger(bigEndian, isUnsigned: true, isBigEndian: true);
        }

        /// <summary>
        /// The MD5 hex of the password that a call sends, either plain or, with ifencrypt=1, raised
        /// to the exponent of the key kept for its token.
        /// </summary>
        private string PasswordMd5(JObject p)
        {
            var passwd = (string)p["passwd"];
            if ((int?)p["ifencrypt"] != 1)
            {
                return passwd;
            }
            if (!state.EmailTokens.TryGetValue((string)p["token"] ?? "", out var key))
            {
                return null;
            }
            state.EmailTokens.Remove((string)p["token"]);
            var clear = BigInteger.ModPow(BigInteger.Parse("0" + passwd, System.Globalization.NumberStyles.HexNumber), Unsigned(key.D), Unsigned(key.Modulus));
            return Encoding.UTF8.GetString(clear.ToByteArray(isUnsigned: true, isBigEndian: true));
        }

        private JObject SignIn(Account account)
        {
            var sid = Guid.NewGuid().ToString("N");
            state.Sessions[sid] = account;
            return Success(new JObject
            {
                ["sid"] = sid,
                ["uid"] = account.Uid,
                ["ecode"] = State.NewCode("abcdefghijklmnopqrstuvwxyz0123456789", 16),
                ["partnerIdentity"] = state.PartnerIdentity,
                ["email"] = account.Email,
            });
        }

        private JObject Register(JObject p)
        {
            var email = (string)p["email"];
            if (string.IsNullOrWhiteSpace(email) || state.FindAccount(email) != null)
            {
                return Error("USER_EXISTS", "an account with this e-mail exists already");
            }
            var passwordMd5 = PasswordMd5(p);
            if (passwordMd5 == null)
            {
                return Error("TOKEN_INVALID", "unknown token");
            }
            return SignIn(state.AddAccount((string)p["countryCode"], email, passwordMd5));
        }

        private JObject Login(JObject p)
        {
            var account = state.FindAccount((string)p["email"]);
            if (account == null || account.PasswordMd5 != PasswordMd5(p))
            {
                return Error("USER_PASSWD_WRONG", "the e-mail or the password is wrong");
            }
            return SignIn(account);
        }

        private JObject SendResetCode(JObject p)
        {
            var account = state.FindAccount((string)p["email"]);
            if (account == null)
            {
                return Error("USER_NOT_EXISTS", "no account with this e-mail");
            }
            account.ResetCode = State.NewCode("0123456789", 6);
            Console.WriteLine("password reset code for {0}: {1}", account.Email, account.ResetCode);
            return Success(true);
        }

        private JObject ResetPassword(JObject p)
        {
            var account = state.FindAccount((string)p["email"]);
            if (account == null || account.ResetCode == null || account.ResetCode != (string)p["emailCode"])
            {
                return Error("EMAIL_CODE_WRONG", "the e-mail or the code is wrong");
            }
            account.ResetCode = null;
            account.PasswordMd5 = (string)p["newPasswd"];
            return Success(true);
        }
    }
}
