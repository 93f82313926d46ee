using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TuyaSmart.Cloud;
using TuyaSmart.Cloud.Config;
using Xunit;

namespace TuyaSmart.Tests
{
    [Collection("StandIn")]
    public class CloudTests : IClassFixture<StandIn>
    {
        private const string Email = "user@example.com";
        private const string Password = "secret";
        private readonly StandIn standIn;

        public CloudTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task RegisteredAccountLogsIn(bool useEncryption)
        {
            var email = "new-" + useEncryption + "@example.com";
            var (response, _) = await TuyaEmailCredentials.UserEmailRegister(standIn.Client(null), 44, email, "pw1", useEncryption);
            Assert.True(response.IsSuccessful(), response.GetErrorMsg());

            var login = await standIn.Client(new TuyaEmailCredentials(44, email, "pw1", useEncryption)).UserLogin();
            Assert.True(login.IsSuccessful(), login.GetErrorMsg());
        }

        [Fact]
        public async Task LoginFailsOnAWrongPasswordAndSignsInAgainWhenTheSessionIsLost()
        {
            var wrong = await standIn.Client(new TuyaEmailCredentials(1, Email, "wrong")).UserLogin();
            Assert.False(wrong.IsSuccessful());
            Assert.Equal("USER_PASSWD_WRONG", wrong.GetErrorCode());

            var client = standIn.Client(new TuyaEmailCredentials(1, Email, Password));
            Assert.True((await client.UserLogin()).IsSuccessful());
            var oldSession = client.Session;
            Assert.True((await client.Credentials.UserLogout(client)).IsSuccessful());

            // After the logout the old session is no longer valid, so a successful device list
            // with a changed Session shows that the client signed in again by itself.
            var devices = await client.GetDeviceList();
            Assert.True(devices.IsSuccessful(), devices.GetErrorMsg());
            Assert.NotEqual(oldSession, client.Session);

            // Port 0 picks a free port, and the listener accepts connections but never answers, so
            // the 300 ms timeout below has to end the login.
            var silentCloud = new TcpListener(IPAddress.Loopback, 0);
            silentCloud.Start();
            var config = new ClientConfig();
            config.SetEndpoint("http://127.0.0.1:" + ((IPEndPoint)silentCloud.LocalEndpoint).Port);
            config.SetTimeout(TimeSpan.FromMilliseconds(300));
            var timedOut = await new TuyaClient(TuyaClient.AccessKeyTypeEnum.Cloud, "testAccessId", "testAccessKey", "us", "testDevice", new TuyaEmailCredentials(1, Email, Password), config, null).UserLogin();
            silentCloud.Stop();
            Assert.Contains("Timeout", timedOut.GetErrorMsg());
        }

        [Fact]
        public async Task PasswordResetCodeSetsANewPassword()
        {
            await TuyaEmailCredentials.UserEmailRegister(standIn.Client(null), 1, "reset@example.com", "old-password");
            var client = standIn.Client(new TuyaEmailCredentials(1, "reset@example.com", "old-password"));

            Assert.True((await client.RequestPasswordResetCode()).IsSuccessful());
            var code = standIn.WaitForLine("password reset code for reset@example.com").Split(' ').Last();
            // A code other than the real one is chosen, so a real code of 000000 is tested with
            // 111111.
            Assert.False((await client.PasswordReset("new-password", "000000" == code ? "111111" : "000000")).IsSuccessful());
            Assert.True((await client.PasswordReset("new-password", code)).IsSuccessful());

            Assert.True((await standIn.Client(new TuyaEmailCredentials(1, "reset@example.com", "new-password")).UserLogin()).IsSuccessful());
            Assert.False((await standIn.Client(new TuyaEmailCredentials(1, "reset@example.com", "old-password")).UserLogin()).IsSuccessful());
        }

        [Fact]
        public void CredentialsRoundTripThroughTheStorageString()
        {
            // The commas in the email and password check that the storage string keeps fields
            // containing its separator; country code 49 should map to region de, and 86 to cn.
            var stored = new TuyaEmailCredentials(49, "a,b@example.com", "p,w", false).ToStorageString();

            var restored = TuyaCredentials.FromStorageString(stored);
            Assert.Equal("a,b@example.com", restored.Id);
            Assert.Equal("p,w", restored.Password);
            Assert.Equal(49, restored.CountryCode);
            Assert.False(restored.UseEncryption);
            Assert.Equal("de", restored.Region);
            Assert.Equal("cn", new TuyaEmailCredentials(86, "a@example.com", "pw").Region);

            Assert.Null(TuyaCredentials.FromStorageString("1,Email,49,abc"));
            // Replacing False with maybe leaves the flag unparsable, which must give null rather
            // than a default.
            Assert.Null(TuyaCredentials.FromStorageString(stored.Replace("False", "maybe")));
        }

        [Fact]
        public async Task CloudQueriesAnswerTheAccountsData()
        {
            var client = standIn.Client(new TuyaEmailCredentials(1, Email, Password));

            var countries = (List<Dictionary<string, object>>)(await client.GetCountryList()).GetResult();
            Assert.Contains(countries, c => c["countryCode"].ToString() == "49");

            var list = (Dictionary<string, object>)(await client.GetDeviceList()).GetResult();
            var ids = ((List<Dictionary<string, object>>)list["devices"]).Select(d => d["devId"].ToString()).ToList();
            Assert.Equal(new[] { "plug00000000000000a1", "bulb00000000000000b2", "plug00000000000000d4" }, ids);

            var device = (Dictionary<string, object>)(await client.GetDeviceData("bulb00000000000000b2")).GetResult();
            Assert.Equal("Hall light", device["name"]);
            Assert.IsType<Dictionary<string, object>>(device["schemaInfo"]);

            var upgrade = (List<Dictionary<string, object>>)(await client.GetDeviceUpgrade("bulb00000000000000b2")).GetResult();
            Assert.Equal(1L, upgrade[0]["upgradeStatus"]);

            var products = (List<Dictionary<string, object>>)(await client.GetDeviceReferenceInfoList("prodPlug00000001")).GetResult();
            Assert.Equal("prodPlug00000001", products.Single()["id"]);

            Assert.True((await client.RequestDeviceReset("plug00000000000000a1")).IsSuccessful());
            list = (Dictionary<string, object>)(await client.GetDeviceList()).GetResult();
            Assert.Equal(2, ((List<Dictionary<string, object>>)list["devices"]).Count);
            Assert.False((await client.GetDeviceData("plug00000000000000a1")).IsSuccessful());
        }
    }
}
