/*
 * Handles an email and password account: registration, login, logout and password reset. Each call
 * starts from the client's default request, sets an API name with version "1.0", fills a parameter
 * dictionary and sends it through DoRequest. When encryption is on, registration and login first
 * ask for a per-email token. They pass its expanded result dictionary to EncryptPassword and add
 * the token plus an ifencrypt flag of 1. Only a successful registration stores credentials on the
 * client.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TuyaSmart.Cloud.Model;

namespace TuyaSmart.Cloud
{
    public class TuyaEmailCredentials : TuyaCredentials
    {
        #region Constructor

        /// <summary>
        /// The base receives the Email credential type, and the email is what the overrides later
        /// send as Id.
        /// </summary>
        public TuyaEmailCredentials(int countryCode, string email, string password, bool useEncryption = true)
            : base(TuyaCredentialType.Email, countryCode, email, password, useEncryption)
        {
        }

        #endregion Constructor

        #region Static Methods

        /// <summary>
        /// Returns the response together with credentials. When the token request fails, that
        /// failed response comes back paired with null credentials.
        /// </summary>
        public static async Task<(ResponseMessage response, TuyaCredentials creds)> UserEmailRegister(TuyaClient client,
            int countryCode, string email, string password, bool useEncryption = true)
        {
            // Stays null when encryption is off, so EncryptPassword then receives null.
            Dictionary<string, object> tokenResponse = null;
            if (useEncryption)
            {
                var urlResponse = await GetUserEmailToken(client, countryCode, email).ConfigureAwait(false);
                if (!urlResponse.IsSuccessful())
                {
                    return (urlResponse, null);
                }

                // This cast relies on GetUserEmailToken having replaced a successful result with
                // the expanded dictionary.
                tokenResponse = (Dictionary<string, object>)urlResponse.GetResult();
            }

            var p = client.GetDefaultRequest();
            p.SetApi("tuya.m.user.email.register");
            p.SetApiVersion("1.0");

            // The country code is sent as a string, so 44 becomes "44".
            var parameters = new Dictionary<string, object>
            {
                {"countryCode", countryCode.ToString()},
                {"email", email},
                {"passwd", EncryptPassword(password, useEncryption ? tokenResponse : null)}
            };
            if (useEncryption)
            {
                // The Dictionary indexer throws KeyNotFoundException when the token result has no
                // "token" entry.
                parameters.Add("token", tokenResponse["token"]);
                parameters.Add("ifencrypt", 1);
            }

            p.SetParams(parameters);

            var response = await client.DoRequest(p).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    // The result is parsed back from its string form and expanded. Any parse error
                    // becomes an "Exception" error response with null credentials instead of being
                    // thrown.
                    tokenResponse = TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(response.GetResult().ToString()));
                }
                catch (System.Exception e)
                {
                    return (ResponseMessage.GetErrorResponse("Exception", e.ToString()), null);
                }
                response.SetResult(tokenResponse);

                // Only a successful registration sets the client's credentials, with the
                // useEncryption argument.
                var creds = new TuyaEmailCredentials(countryCode, email, password, useEncryption);
                client.SetCredentials(creds);
            }
            return (response, new TuyaEmailCredentials(countryCode, email, password, useEncryption));
        }

        #endregion Static Methods

        #region Overrides

        /// <summary>
        /// Same steps as registration, but it uses the stored CountryCode, Id, Password and
        /// UseEncryption and leaves the client's credentials unchanged.
        /// </summary>
        internal override async Task<ResponseMessage> UserLogin(TuyaClient client)
        {
            Dictionary<string, object> tokenResponse = null;

            if (UseEncryption)
            {
                var urlResponse = await GetUserEmailToken(client, CountryCode, Id).ConfigureAwait(false);
                if (!urlResponse.IsSuccessful())
                {
                    return urlResponse;
                }
                tokenResponse = (Dictionary<string, object>)urlResponse.GetResult();
            }

            var p = client.GetDefaultRequest();
            p.SetApi("tuya.m.user.email.password.login");
            p.SetApiVersion("1.0");

            var parameters = new Dictionary<string, object>
            {
                { "countryCode", CountryCode.ToString() },
                {"email", Id},
                {"passwd", EncryptPassword(Password, UseEncryption ? tokenResponse : null)}
            };
            if (UseEncryption)
            {
                parameters.Add("token", tokenResponse["token"]);
                parameters.Add("ifencrypt", 1);
            }

            p.SetParams(parameters);

            // The response is passed back as it arrives, and its result is not expanded here.
            return await client.DoRequest(p).ConfigureAwait(false);
        }

        /// <summary>
        /// No parameters are set, so GetPostData yields an empty body.
        /// </summary>
        internal override async Task<ResponseMessage> UserLogout(TuyaClient client)
        {
            var p = client.GetDefaultRequest();
            p.SetApi("tuya.m.user.logout");
            p.SetApiVersion("1.0");

            return await client.DoRequest(p).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends only the country code and email, asking for a reset code to go to that address.
        /// </summary>
        internal override async Task<ResponseMessage> RequestPasswordResetCode(TuyaClient client)
        {
            var p = client.GetDefaultRequest();
            p.SetApi("tuya.m.user.email.code.send");
            p.SetApiVersion("1.0");
            var parameters = new Dictionary<string, object>
            {
                {"countryCode", CountryCode.ToString()},
                {"email", Id},
            };
            p.SetParams(parameters);

            return await client.DoRequest(p).ConfigureAwait(false);
        }

        internal override async Task<ResponseMessage> PasswordReset(TuyaClient client, string newPassword, string passwordResetCode)
        {
            var p = client.GetDefaultRequest();
            p.SetApi("tuya.m.user.email.password.reset");
            p.SetApiVersion("1.0");
            var parameters = new Dictionary<string, object>
            {
                { "countryCode", CountryCode.ToString() },
                {"email", Id},
                {"emailCode", passwordResetCode},
                {"newPasswd", EncryptPassword(newPassword, null)}
            };
            p.SetParams(parameters);

            return await client.DoRequest(p).ConfigureAwait(false);
        }

        #endregion Overrides

        #region Static Private

        /// <summary>
        /// On success the raw result is swapped for the expanded dictionary. A failed response
        /// passes through unchanged, and a parse error becomes an "Exception" error response.
        /// </summary>
        private static async Task<ResponseMessage> GetUserEmailToken(TuyaClient client, int countryCode, string email)
        {
            var p = client.GetDefaultRequest();
            p.SetApi("tuya.m.user.email.token.get");
            p.SetApiVersion("1.0");
            var parameters = new Dictionary<string, object>
            {
                { "countryCode", countryCode.ToString() },
                {"email", email}
            };
            p.SetParams(parameters);

            var response = await client.DoRequest(p).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                try
                {
                    var result = TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(response.GetResult().ToString()));
                    response.SetResult(result);
                }
                catch (System.Exception e)
                {
                    return ResponseMessage.GetErrorResponse("Exception", e.ToString());
                }
            }
            return response;
        }

        #endregion Static Private
    }
}
