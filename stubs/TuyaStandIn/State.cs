// The stand-in's memory: accounts, sessions, tokens and devices, as its data file gives them and as
// the cloud's calls change them. One lock guards it all.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TuyaStandIn
{
    public class Account
    {
        public string CountryCode;
        public string Email;
        public string PasswordMd5;
        public string Uid;
        public string ResetCode;
    }

    public class Device
    {
        /// <summary>
        /// What the cloud tells of the device: devId, name, productId, localKey, verSw, isOnline,
        /// schemaInfo and dps, the device's state.
        /// </summary>
        public JObject Info;
        public string Ip;
        public string AccountEmail;
        public JArray UpgradeInfo;
        public string RegistrationToken;

        public string Id => (string)Info["devId"];
        public string LocalKey => (string)Info["localKey"];
    }

    public class State
    {
        public readonly object Lock = new object();
        public readonly List<Account> Accounts = new List<Account>();
        public readonly List<Device> Devices = new List<Device>();
        public JArray Countries = new JArray();
        public string PartnerIdentity = "p1000000";
        public readonly Dictionary<string, Account> Sessions = new Dictionary<string, Account>();
        public readonly Dictionary<string, RSAParameters> EmailTokens = new Dictionary<string, RSAParameters>();
        public readonly Dictionary<string, Account> DeviceTokens = new Dictionary<string, Account>();

        public static State Load(string json)
        {
            var data = JObject.Parse(json);
            var state = new State();
            state.Countries = (JArray)data["countries"] ?? new JArray();
            foreach (JObject account in data["accounts"] ?? new JArray())
            {
                state.AddAccount((string)account["countryCode"], (string)account["email"], Md5Hex((string)account["password"]));
            }
            foreach (JObject device in data["devices"] ?? new JArray())
            {
                var info = (JObject)device.DeepClone();
                foreach (var own in new[] { "ip", "account", "upgradeInfo" })
                {
                    info.Remove(own);
                }
                state.Devices.Add(new Device
                {
                    Info = info,
                    Ip = (string)device["ip"],
                    AccountEmail = (string)device["account"],
                    UpgradeInfo = (JArray)device["upgradeInfo"] ?? new JArray(new JObject { ["upgradeStatus"] = 0 }),
                });
            }
            return state;
        }

        public Account AddAccount(string countryCode, string email, string passwordMd5)
        {
            var account = new Account
            {
                CountryCode = countryCode,
                Email = email,
                PasswordMd5 = passwordMd5,
                Uid = "az" + Md5Hex(email).Substring(0, 16),
            };
            Accounts.Add(account);
            return account;
        }

        public Account FindAccount(string email)
        {
            return Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        public Device FindDevice(string devId)
        {
            return Devices.FirstOrDefault(d => d.Id == devId);
        }

        public IEnumerable<Device> DevicesOf(Account account)
        {
            return Devices.Where(d => account != null && string.Equals(d.AccountEmail, account.Email, StringComparison.OrdinalIgnoreCase));
        }

        public static string Md5Hex(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        public static string NewCode(string alphabet, int length)
        {
            return new string(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
        }
    }
}
