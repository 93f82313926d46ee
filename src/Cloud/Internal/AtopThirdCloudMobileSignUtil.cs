/*
 * Builds the signature sent with a cloud or mobile API request. The request's fields go into a
 * dictionary sorted by key, and the required ones are checked. The non-blank pairs are then joined
 * with the secret key into one string, and the sign is the MD5 hex of that string's UTF-8 bytes.
 * The access key type picks the format: Cloud puts the secret first and joins pairs with "|",
 * while Android and iOS join with "||", append "||" and the secret, and sign the MD5 hex of
 * postData rather than postData itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TuyaSmart.Cloud.Model;
using TuyaSmart.Util;

namespace TuyaSmart.Cloud.Internal
{
    public static class AtopThirdCloudMobileSignUtil
    {
        /// <summary>
        /// Keys that must hold a non-blank value once ParamsBuild has filled the dictionary;
        /// VerifyRequiredParameters walks this list in order and throws on the first that fails.
        /// </summary>
        public static List<string> RequiredParameters = new List<string>();

        static AtopThirdCloudMobileSignUtil()
        {
            RequiredParameters.Add("a");
            RequiredParameters.Add("v");
            RequiredParameters.Add("time");
            RequiredParameters.Add("clientId");
            RequiredParameters.Add("time");
            RequiredParameters.Add("os");
        }

        /// <summary>
        /// 计算atop的sign
        /// </summary>
        public static string GetSign(RequestMessage request, string secretKey,
            TuyaClient.AccessKeyTypeEnum accessKeyType)
        {
            string content = SignAssembly(ParamsBuild(request, accessKeyType), secretKey, accessKeyType);

            return MD5Util.GetMD5HexString(UTF8Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// Keeping the keys sorted fixes the order in which SignAssembly writes them, so the same
        /// field values always give the same string whatever the order of the Add calls below.
        /// </summary>
        private static SortedDictionary<string, object> ParamsBuild(RequestMessage request,
            TuyaClient.AccessKeyTypeEnum accessKeyType)
        {
            var dictionary = new SortedDictionary<string, object>();
            dictionary.Add("a", request.GetApi());
            dictionary.Add("v", request.GetApiVersion());
            dictionary.Add("lang", request.GetLang());
            dictionary.Add("deviceId", request.GetDeviceid());
            dictionary.Add("os", request.GetOs());
            dictionary.Add("clientId", request.GetClientId());
            dictionary.Add("time", request.GetTime().ToString());
            dictionary.Add("sid", request.GetSession());
            dictionary.Add("ttid", request.GetTtid());
            dictionary.Add("appVersion", request.GetAppVersion());
            dictionary.Add("uuid", request.GetUuid());

            // Blank postData is left out of the signature. Otherwise Cloud signs it as is, Android
            // and iOS sign its MD5 hex, and any other key type throws before anything is signed.
            if (!String.IsNullOrWhiteSpace(request.GetPostData()))
            {
                switch (accessKeyType)
                {
                    case TuyaClient.AccessKeyTypeEnum.Cloud:
                        dictionary.Add("postData", request.GetPostData());

                        break;
                    case TuyaClient.AccessKeyTypeEnum.Android:
                    case TuyaClient.AccessKeyTypeEnum.Ios:
                        dictionary.Add("postData", Md5HexUtil.Md5Hex(request.GetPostData()));
                        break;
                    default:
                        throw new NotImplementedException("Unknown accessKeyType");
                }
            }

            // Runs after every field is added, so a blank a, v, time, clientId or os stops signing
            // with an ArgumentException instead of yielding a sign.
            VerifyRequiredParameters(dictionary);

            return dictionary;
        }

        private static void VerifyRequiredParameters(SortedDictionary<string, object> dictionary)
        {
            foreach (string requiredParameter in RequiredParameters)
            {
                if (!dictionary.ContainsKey(requiredParameter) ||
                    dictionary[requiredParameter] == null ||
                    String.IsNullOrWhiteSpace(dictionary[requiredParameter].ToString()))
                {
                    throw new ArgumentException(requiredParameter + " is a required item");
                }
            }
        }


        internal static string SignAssembly(SortedDictionary<string, object> parameters, string secretKey,
            TuyaClient.AccessKeyTypeEnum accessKeyType)
        {
            StringBuilder builder = new StringBuilder();
            string split;
            switch (accessKeyType)
            {
                case TuyaClient.AccessKeyTypeEnum.Ios:
                case TuyaClient.AccessKeyTypeEnum.Android:
                    split = "||";
                    break;
                case TuyaClient.AccessKeyTypeEnum.Cloud:
                    split = "|";
                    builder.Append(secretKey);
                    break;
                default:
                    throw new NotImplementedException();
            }

            // i counts only pairs actually written, so blank values add no separator; e.g. secret
            // S with a=x, clientId=c, os=o, time=t, v=1 and the rest blank gives
            // "Sa=x|clientId=c|os=o|time=t|v=1" for Cloud and
            // "a=x||clientId=c||os=o||time=t||v=1||S" for Android.
            int i = 0;
            foreach (KeyValuePair<string, object> param in parameters)
            {
                if (param.Value != null && !String.IsNullOrWhiteSpace(param.Value.ToString()))
                {
                    if (i > 0)
                    {
                        builder.Append(split);
                    }

                    builder.Append(param.Key);
                    builder.Append("=");
                    builder.Append(param.Value.ToString());
                    ++i;
                }
            }

            // Only the mobile types add the secret at the end; Cloud wrote it before the first
            // pair, and any other type already threw in the first switch.
            switch (accessKeyType)
            {
                case TuyaClient.AccessKeyTypeEnum.Android:
                case TuyaClient.AccessKeyTypeEnum.Ios:
                    builder.Append("||");
                    builder.Append(secretKey);
                    break;
            }

            return builder.ToString();
        }
    }
}
