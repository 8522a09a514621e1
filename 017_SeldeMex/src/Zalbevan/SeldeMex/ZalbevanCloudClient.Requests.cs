namespace Zalbevan.SeldeMex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;

    using Zalbevan.SeldeMex.Lics;
    using Zalbevan.SeldeMex.POCOs;

    using Newtonsoft.Json;

    public partial class ZalbevanCloudClient
    {
        /// <summary>
        /// The cloud's API root: user data, update check, statistics, profiles and settings.
        /// </summary>
        private const String _path = "api/1.0/";

        private const String SettingsFolderName = "settings/";

        /// <summary>
        /// The linked accounts of a type, with the ticks of their timestamp.
        /// </summary>
        private const String CheckApiUrl = "api/linkedAccounts/{0}?timestamp={1}";

        private const String LinkedAccountsApiUrl = "api/linkedAccounts/{0}?timestamp={1}";

        private const String UserSettingsApiUrl = "api/linkedAccounts/";

        /// <summary>
        /// The devices of the user whose id is put in.
        /// </summary>
        private const String LinkDeviceApiUrl = "api/users/{0}/devices";

        private String accountsResult;

        private String cloudSettings;

        /// <summary>
        /// The client of the service's cloud, at ServiceHelpers.GetCloudBaseUrl().
        /// </summary>
        public ZalbevanCloudClient()
        {
        }

        private HttpClient _httpClient => this.HttpClient;

        /// <summary>
        /// The update channel the update check asks for: beta builds get beta updates.
        /// </summary>
        private String UpdateChannel => Helpers.IsBetaVersion ? "beta" : "release";

        /// <summary>
        /// Asks with the serial numbers as query parameters.
        /// </summary>
        private Task<HttpResponseMessage> GetRequest(String url, List<String> serialNumbers)
        {
            return this.HttpClient.GetAsync(url + "?" + String.Join("&", serialNumbers.Select(serialNumber => "serialNumbers=" + Uri.EscapeDataString(serialNumber))));
        }

        /// <summary>
        /// Posts one value as its JSON, several as a JSON array.
        /// </summary>
        private Task<HttpResponseMessage> PostRequest(String url, params Object[] data)
        {
            var json = JsonConvert.SerializeObject(data.Length == 1 ? data[0] : data);
            return this.HttpClient.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Fetches the user's plug-in licences; granted, they are cached for the minutes the cloud
        /// gives and the licences manager is initialized with them.
        /// </summary>
        private async Task<HttpResponseMessage> RunCloudOperationAsync()
        {
            var response = await this.FetchResponseAsync().ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var licenses = JsonConvert.DeserializeObject<LicensesResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                this.SetCachedLicenses(licenses.Item1, licenses.Item2);
                LicensesCollectionManager.Init(licenses.Item1);
            }

            return response;
        }

        private sealed partial class DeviceRegistrationContext
        {
            public String serialNumber;
            public String mcuId;
            public DeviceType deviceType;
            public ZalbevanCloudClient Client;
        }
    }
}
