namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Xunit;
    using Zalbevan.SeldeMex;
    using Zalbevan.SeldeMex.Lics;
    using Zalbevan.SeldeMex.POCOs;
    using Zalbevan.Stubs;

    /// <summary>
    /// The cloud stand-in with one account and one account that it asks for a second factor; the
    /// cloud clients of the tests find it through the setting Cloud/BaseUrl.
    /// </summary>
    public sealed class CloudStandIn : IDisposable
    {
        public const String Email = "user@example.com";
        public const String Password = "secret";
        public const String TwoFactorEmail = "twofactor@example.com";

        public readonly TemporaryDirectory Folder = new TemporaryDirectory();
        public readonly LicenseServerStandIn Server;
        private readonly ConcurrentQueue<String> _requests = new ConcurrentQueue<String>();

        public CloudStandIn()
        {
            this.Server = new LicenseServerStandIn(Email, Password, TwoFactorEmail, this.Folder.DirectoryPath);
            this.Server.RequestReceived += this._requests.Enqueue;
            this.Server.Start();
            ZalbevanSettings.Instance.Set("BaseUrl", this.Server.Url, "Cloud");
        }

        public void Dispose()
        {
            using (var client = new ZalbevanCloudClient())
            {
                client.SignOut();
            }

            this.Server.Dispose();
            this.Folder.Dispose();
        }

        public Int32 Count(String request) => this._requests.Count(line => line.StartsWith(request));

        public Boolean Received(String line) => this._requests.Contains(line);

        /// <summary>
        /// Writes a licence cache entry for the user, as the client keeps it, expiring at the given time.
        /// </summary>
        public static void CacheLicenses(DateTime expiry, params License[] licenses)
        {
            var cache = JsonConvert.SerializeObject(Tuple.Create(licenses.ToList(), expiry));
            Zalbevan.Shared.ProtectedData.Instance.SetData(Email + "LIC_DATA", Encoding.UTF8.GetBytes(cache));
        }
    }

    public class CloudTests : IClassFixture<CloudStandIn>, IDisposable
    {
        private readonly CloudStandIn _cloud;
        private readonly ZalbevanCloudClient _client = new ZalbevanCloudClient();

        public CloudTests(CloudStandIn cloud) => this._cloud = cloud;

        public void Dispose()
        {
            this._client.Dispose();
            CloudStandIn.CacheLicenses(DateTime.UtcNow.AddMinutes(-1));
        }

        private void SignIn() => Assert.Equal(ZalbevanErrorCodes.Success, this._client.SignIn(CloudStandIn.Email, CloudStandIn.Password));

        private static MemoryStream Bytes(Int32 count) => new MemoryStream(Enumerable.Range(0, count).Select(i => (Byte)(i * 7)).ToArray());

        [Fact]
        public void SignInRefusesOrAsksASecondFactorReusesTheTokenAndSignOutForgetsTheUser()
        {
            this._client.SignOut();
            Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, this._client.SignIn(CloudStandIn.Email, "wrong"));
            Assert.Equal(ZalbevanErrorCodes.TwoFactorCode, this._client.SignIn(CloudStandIn.TwoFactorEmail, CloudStandIn.Password));
            Assert.True(this._cloud.Received("POST /o/token/: second factor asked of " + CloudStandIn.TwoFactorEmail));

            // Not signed in, a job of the user's answers so and asks the cloud nothing.
            var requests = this._cloud.Count("");
            Assert.Equal(ZalbevanErrorCodes.TwoFactorCode, this._client.DownloadLinkedAccountSettings("Twitch", out _));
            Assert.Equal(requests, this._cloud.Count(""));

            this.SignIn();
            var tokenRequests = this._cloud.Count("POST /o/token/");
            using (var client = new ZalbevanCloudClient())
            {
                Assert.Equal(ZalbevanErrorCodes.Success, client.GetSavedUserProfileNames(CloudStandIn.Email, out _));
            }

            Assert.Equal(tokenRequests, this._cloud.Count("POST /o/token/"));

            Assert.Equal(ZalbevanErrorCodes.Success, this._client.SignOut());
            Assert.Equal(ZalbevanErrorCodes.TwoFactorCode, this._client.DownloadLinkedAccountSettings("Twitch", out _));
        }

        [Fact]
        public void AnExpiredTokenIsRenewedWithTheStoredCredentials()
        {
            this.SignIn();
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"sub\":\"{CloudStandIn.Email}\",\"exp\":{DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds()}}}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Zalbevan.Shared.ProtectedData.Instance.SetData("zalbevanUserSecret", Encoding.UTF8.GetBytes("eyJhbGciOiJub25lIn0." + payload + "."));
            var tokenRequests = this._cloud.Count("POST /o/token/");

            using (var client = new ZalbevanCloudClient())
            {
                Assert.Equal(ZalbevanErrorCodes.Success, client.GetSavedUserProfileNames(CloudStandIn.Email, out _));
            }

            Assert.Equal(tokenRequests + 1, this._cloud.Count("POST /o/token/"));
        }

        [Fact]
        public void UserDataComesFromTheCloudAndStaysAfterSignOutAsOffline()
        {
            this.SignIn();
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.GetUserData(out var userData));
            Assert.Equal(CloudStandIn.Email, userData.Email);
            Assert.Equal("user", userData.DisplayName);
            Assert.True(userData.IsOnline);

            this._client.SignOut();
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.GetUserData(out userData));
            Assert.Equal(CloudStandIn.Email, userData.Email);
            Assert.False(userData.IsOnline);
        }

        [Fact]
        public void AProfileIsUploadedListedDownloadedByItsTimestampAndDeleted()
        {
            this.SignIn();
            var profile = Bytes(5000);
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.UploadUserProfile(CloudStandIn.Email, "Studio", profile, out var savedTimestamp));
            Assert.True(savedTimestamp > 0);
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.GetSavedUserProfileNames(CloudStandIn.Email, out var profiles));
            Assert.Equal(savedTimestamp, profiles["Studio"]);

            var downloaded = new MemoryStream();
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.DownloadUserProfile(CloudStandIn.Email, "Studio", downloaded, savedTimestamp));
            Assert.Equal(profile.ToArray(), downloaded.ToArray());
            Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, this._client.DownloadUserProfile(CloudStandIn.Email, "Studio", new MemoryStream(), savedTimestamp + 1));

            Assert.Equal(ZalbevanErrorCodes.Success, this._client.DeleteUserProfile(CloudStandIn.Email, "Studio"));
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.GetSavedUserProfileNames(CloudStandIn.Email, out profiles));
            Assert.Empty(profiles);

            // Another user's e-mail is refused without asking the cloud.
            Assert.Equal(ZalbevanErrorCodes.WebException, this._client.UploadUserProfile("other@example.com", "Studio", profile, out _));
        }

        [Fact]
        public void PluginSettingsAreUploadedUnderTheirFileNameAndDownloaded()
        {
            this.SignIn();
            var settings = Bytes(300);
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.UploadUserPluginSettings(CloudStandIn.Email, "Aurora.json", settings));
            Assert.True(this._cloud.Received("POST /api/1.0/settings/Aurora.json: settings Aurora.json saved, 300 bytes"));

            var downloaded = new MemoryStream();
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.DownloadUserPluginSettings(CloudStandIn.Email, "Aurora.json", downloaded));
            Assert.Equal(settings.ToArray(), downloaded.ToArray());
            downloaded = new MemoryStream();
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.DownloadPluginSettings("Aurora.json", downloaded));
            Assert.Equal(settings.ToArray(), downloaded.ToArray());
            Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, this._client.DownloadPluginSettings("Missing.json", new MemoryStream()));
        }

        [Fact]
        public void LinkedAccountsAreUploadedByTypeAndDownloaded()
        {
            this.SignIn();
            const String accounts = "[{\"Name\":\"streamer\",\"Id\":42}]";
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.UploadLinkedAccounts(CloudStandIn.Email, accounts, "Twitch", DateTime.UtcNow));
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.DownloadLinkedAccounts(CloudStandIn.Email, out var downloaded, "Twitch", DateTime.UtcNow));
            Assert.Equal(accounts, downloaded);
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.DownloadLinkedAccountSettings("Twitch", out var settings));
            Assert.Equal(accounts, settings);
            Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, this._client.DownloadLinkedAccounts(CloudStandIn.Email, out downloaded, "YouTube", DateTime.UtcNow));
            Assert.Equal("", downloaded);
        }

        [Fact]
        public void TheUpdateCheckGetsTheUpdateOrNoContentAndStatisticsAreSent()
        {
            File.WriteAllText(this._cloud.Folder.MakeFilePath("update-firmware.json"), "{\"Version\":\"2.1.0\",\"DownloadUrl\":\"http://localhost/f.bin\",\"ReleaseInfo\":\"Fixes\",\"FileSize\":1024,\"Hash\":\"AQID\"}");
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.GetLatestUpdate("firmware", out var update));
            Assert.Equal("2.1.0", update.Version);
            Assert.Equal(new Byte[] { 1, 2, 3 }, update.Hash);
            Assert.Equal(ZalbevanErrorCodes.NoContent, this._client.GetLatestUpdate("software", out update));
            Assert.Equal("", update.Version);

            Assert.Equal(ZalbevanErrorCodes.Success, this._client.SendFirmwareUpdateStatistics(new UpdateStatisticsRequest { PackageType = "firmware", NewVersion = "2.1.0" }));
            Assert.Equal(1, this._cloud.Count("POST /api/1.0/: statistics {\"PersonalDataConsent\":false,\"Type\":0,\"SubType\":null,\"McuId\":null,\"SerialNumber\":null,\"PackageType\":\"firmware\""));
        }

        [Fact]
        public void DevicesInUseAreReported()
        {
            this.SignIn();
            Assert.Equal(ZalbevanErrorCodes.Success, this._client.ReportDevicesInUse(new[] { new { DeviceType = "Zalbevan1", SerialNumber = "SN1" } }));
            Assert.True(this._cloud.Received("POST /api/usage/ReportDevicesInUse: usage [{\"DeviceType\":\"Zalbevan1\",\"SerialNumber\":\"SN1\"}]"));
        }

        [Fact]
        public void EveryLicenceIsRefused()
        {
            this.SignIn();
            Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, this._client.GetUserPluginLicenses(CloudStandIn.Email, out var userPluginLicenses));
            Assert.Empty(userPluginLicenses.UserPluginLicenses);
            Assert.Equal(ZalbevanErrorCodes.CustomError, this._client.GetLicensedPluginsForDevice(DeviceType.ZalbevanCtPrimary, out var licensedPlugins));
            Assert.Empty(licensedPlugins);
            Assert.True(this._cloud.Received("GET /api/licenses: refused"));
            Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, this._client.GetNumberOfUnclaimedPluginLicenses(new List<String> { "SN1" }, out var unclaimed));
            Assert.Empty(unclaimed);

            // The claim's key is a secret that is not shipped: it stops before the cloud.
            Assert.Equal(ZalbevanErrorCodes.EmailNotAvaialble, this._client.ClaimPluginLicenses(DeviceType.ZalbevanCtPrimary, "SN1", "MCU1"));
        }

        [Fact]
        public void CachedLicencesStandInForTheRefusedOnesUntilTheyExpire()
        {
            var aurora = new License { PluginDeviceName = "ZalbevanCt", PluginLicenseName = "Aurora", IsValid = true };
            this.SignIn();
            CloudStandIn.CacheLicenses(DateTime.UtcNow.AddMinutes(-1), aurora);
            Assert.Equal(ZalbevanErrorCodes.CustomError, this._client.GetLicensedPluginsForDevice(DeviceType.ZalbevanCtPrimary, out var licensedPlugins));
            Assert.Empty(licensedPlugins);

            this.SignIn();
            CloudStandIn.CacheLicenses(DateTime.UtcNow.AddMinutes(5), aurora);
            Assert.Equal(ZalbevanErrorCodes.NoError, this._client.GetLicensedPluginsForDevice(DeviceType.ZalbevanCtPrimary, out licensedPlugins));
            Assert.Equal(new Dictionary<String, Boolean> { ["aurora"] = true }, licensedPlugins);
            Assert.Equal(ZalbevanErrorCodes.NoError, this._client.GetLicensedPluginsForDevice(DeviceType.ZalbevanLive, out licensedPlugins));
            Assert.Empty(licensedPlugins);
            this._client.SignOut();
        }

        [Fact]
        public void ExecuteCloudOperationMapsStatusesAndExceptionsToErrorCodes()
        {
            var requests = 0;
            Func<HttpResponseMessage> answer = null;
            using (var client = new ZalbevanCloudClient(new AnsweringHandler(() => { requests++; return answer(); })))
            {
                var statistics = new UpdateStatisticsRequest();
                answer = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("") };
                Assert.Equal(ZalbevanErrorCodes.Success, client.SendFirmwareUpdateStatistics(statistics));
                answer = () => new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("") };
                Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, client.SendFirmwareUpdateStatistics(statistics));
                answer = () => throw new HttpRequestException("unreachable");
                Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, client.SendFirmwareUpdateStatistics(statistics));
                answer = () => new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new StringContent("") };
                Assert.Equal(ZalbevanErrorCodes.NoContent, client.GetLatestUpdate("firmware", out _));

                answer = () => new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("second factor auth required") };
                Assert.Equal(ZalbevanErrorCodes.TwoFactorCode, client.SignIn(CloudStandIn.Email, CloudStandIn.Password));
                answer = () => new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("refused") };
                Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, client.SignIn(CloudStandIn.Email, CloudStandIn.Password));

                // No credentials: a job that needs the user fails as not authorized before any request.
                client.SignOut();
                requests = 0;
                Assert.Equal(ZalbevanErrorCodes.TwoFactorCode, client.DownloadLinkedAccountSettings("Twitch", out _));
                Assert.Equal(0, requests);
            }
        }

        [Fact]
        public void CloudManagerSignsInAndOutThroughTheClientAndTellsOfLicenceChanges()
        {
            var loginStatuses = new BlockingCollection<Boolean>();
            var licenceChanges = new BlockingCollection<Boolean>();
            var cloudManager = new CloudManager();
            cloudManager.UserLoginStatusChanged += (s, e) => loginStatuses.Add(e.IsUserLoggedIn);
            cloudManager.PluginLicensesChanged += (s, e) => licenceChanges.Add(true);
            cloudManager.Start();
            try
            {
                Assert.Equal(ZalbevanErrorCodes.UnknownErrorCode, cloudManager.SignIn(CloudStandIn.Email, "wrong"));
                Assert.Null(cloudManager.UserInfo);
                Assert.Equal(ZalbevanErrorCodes.Success, cloudManager.SignIn(CloudStandIn.Email, CloudStandIn.Password));
                Assert.True(loginStatuses.TryTake(out var isUserLoggedIn, 5000) && isUserLoggedIn);
                Assert.Equal(CloudStandIn.Email, cloudManager.UserInfo.Id);

                // The refused licences are no change; cached ones that the cloud refuses to renew are.
                Assert.Equal(ZalbevanErrorCodes.CustomError, cloudManager.GetLicensedPluginsForDevice(DeviceType.ZalbevanCtPrimary, out _));
                CloudStandIn.CacheLicenses(DateTime.UtcNow.AddMinutes(5), new License { PluginDeviceName = "ZalbevanCt", PluginLicenseName = "Aurora", IsValid = true });
                Assert.Equal(ZalbevanErrorCodes.NoError, cloudManager.GetLicensedPluginsForDevice(DeviceType.ZalbevanCtPrimary, out var licensedPlugins));
                Assert.True(licensedPlugins["aurora"]);
                Assert.True(licenceChanges.TryTake(out _, 5000));
                cloudManager.GetLicensedPluginsForDevice(DeviceType.ZalbevanCtPrimary, out _);
                Assert.False(licenceChanges.TryTake(out _, 500));

                Assert.Equal(ZalbevanErrorCodes.Success, cloudManager.SignOut());
                Assert.True(loginStatuses.TryTake(out isUserLoggedIn, 5000) && !isUserLoggedIn);
                Assert.Null(cloudManager.UserInfo);
                Assert.Empty(loginStatuses);
            }
            finally
            {
                cloudManager.Stop();
            }
        }

        private sealed class AnsweringHandler : HttpMessageHandler
        {
            private readonly Func<HttpResponseMessage> _answer;

            public AnsweringHandler(Func<HttpResponseMessage> answer) => this._answer = answer;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(this._answer());
        }
    }
}
