namespace Zalbevan.SeldeMex
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.IdentityModel.Tokens;
    using System.IdentityModel.Tokens.Jwt;
    using System.Security.Cryptography.X509Certificates;
    using Newtonsoft.Json;
    using System.Net.Http.Headers;
    using Zalbevan.SeldeMex.POCOs;
    using Zalbevan.SeldeMex.Exceptions;
    using Zalbevan.SeldeMex.Lics;

    /// <summary>
    /// Exposes all the methods and services for using the ZalbevanCloudService.
    /// </summary>
    public partial class ZalbevanCloudClient : ZalbevanCloudClientBase, Interfaces.IZalbevanCloud
    {
        /// <summary>
        /// Uploads the specified linked accounts to the cloud.
        /// </summary>
        /// <returns>The error code of the request.</returns>
        public ZalbevanErrorCodes UploadLinkedAccounts(string userEmail, string linkedAccountsJson, string accountType, DateTime timestamp)
        {
            Tracer.Trace($"Called {nameof(ZalbevanCloudClient.UploadLinkedAccounts)}...");

            // The e-mail must match the signed-in user before any request is sent; a mismatch
            // returns EmailNotAvaialble without touching the cloud.
            if (!this.EmailEqualsUserEmail(userEmail))
            {
                return ZalbevanErrorCodes.EmailNotAvaialble;
            }

            // The returned error code comes from ExecuteCloudOperation.
            return this.ExecuteCloudOperation(() => this.SaveLinkedAccounts(accountType, timestamp, linkedAccountsJson));
        }

        /// <summary>
        /// Downloads the settings of a linked account for a certain user.
        /// </summary>
        /// <param name="accountType">The type of the linked account.</param>
        /// <param name="settings">The settings of the user.</param>
        /// <returns>
        /// The error code of the request.
        /// </returns>
        public ZalbevanErrorCodes DownloadLinkedAccountSettings(string accountType, out string settings)
        {
            Tracer.Trace($"Called {nameof(ZalbevanCloudClient.DownloadLinkedAccountSettings)} [linkedAccountId: {accountType}]...");

            // An out parameter cannot be captured inside a lambda, so the body is read into this
            // local and copied to settings afterwards.
            var cloudSettings = string.Empty;
            ZalbevanErrorCodes zalbevanErrorCode = this.ExecuteCloudOperation(async () =>
            {
                // ConfigureAwait(false) lets the continuations run without returning to the
                // caller's synchronization context.
                HttpResponseMessage httpResponseMessage = await this.HttpClient.GetAsync($"api/linkedAccounts/{accountType}").ConfigureAwait(false);
                cloudSettings = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                return httpResponseMessage;
            });

            // settings is assigned on every path, so callers get an empty string when no body was
            // read, and must check the returned code before trusting it.
            settings = cloudSettings;

            if (zalbevanErrorCode == ZalbevanErrorCodes.NoError)
            {
                Tracer.Trace($"{nameof(this.DownloadLinkedAccountSettings)} finished successfully");
            }
            else
            {
                Tracer.Error($"{nameof(this.DownloadLinkedAccountSettings)} unsuccessful");
            }

            return zalbevanErrorCode;

        }

        /// <summary>
        /// Gets the number of unclaimed licenses for certain devices based on their serial numbers.
        /// This is used in the cloud app to when adding plugins to devices to show available licenses.
        /// </summary>
        /// <param name="serialNumbers">The serial numbers of the devices to get the unclaimed license numbers for.</param>
        /// <param name="unclaimedLicensesPerSerialNumber">The unclaimed licenses per each provided serial number.</param>
        /// <returns>
        /// The error code of the request.
        /// </returns>
        public ZalbevanErrorCodes GetNumberOfUnclaimedPluginLicenses(List<string> serialNumbers, out Dictionary<string, int> unclaimedLicensesPerSerialNumber)
        {
            ZalbevanErrorCodes zalbevanErrorCodes = default;

            Tracer.Trace($"Called {nameof(ZalbevanCloudClient.GetNumberOfUnclaimedPluginLicenses)}...");

            var requestResult = new List<UnclaimedLicenesPerSerialNumber>();

            zalbevanErrorCodes = this.ExecuteCloudOperation(() => this.GetRequest($"/api/linkedplugins/GetNumberOfUnclaimedPluginLicenses", serialNumbers), async httpResponseMessage =>
            {
                requestResult = JsonConvert.DeserializeObject<List<UnclaimedLicenesPerSerialNumber>>(await httpResponseMessage.Content.ReadAsStringAsync());
            });

            // The dictionary is always created, so callers receive a non-null, possibly empty,
            // result even when the request fails.
            unclaimedLicensesPerSerialNumber = new Dictionary<string, int>();

            foreach (var result in requestResult)
            {
                unclaimedLicensesPerSerialNumber.Add(result.SerialNumber, result.NumberOfUnclaimedLicenses);
            }

            if (zalbevanErrorCodes == ZalbevanErrorCodes.NoError)
            {
                Tracer.Trace($"{nameof(this.GetNumberOfUnclaimedPluginLicenses)} finished successfully");
            }
            else
            {
                Tracer.Error($"{nameof(this.GetNumberOfUnclaimedPluginLicenses)} unsuccessful");
            }

            return zalbevanErrorCodes;
        }

        /// <summary>
        /// Consumes a unclaimed license of a plugin for a certain device to use.
        /// </summary>
        /// <param name="deviceType">The type of the device.</param>
        /// <param name="serialNumber">The serial number of the device to use the plugin on.</param>
        /// <param name="mcuId">The mcu id of the device.</param>
        /// <returns>
        /// The error code of the request.
        /// </returns>
        public ZalbevanErrorCodes ClaimPluginLicenses(DeviceType deviceType, string serialNumber, string mcuId)
        {
            ZalbevanErrorCodes zalbevanErrorCodes = default;

            Tracer.Trace($"Called {nameof(ZalbevanCloudClient.ClaimPluginLicenses)}...");

            if (string.IsNullOrWhiteSpace(SeldeMex.Properties.Resources.LocalPath))
            {
                return ZalbevanErrorCodes.EmailNotAvaialble;
            }

            // The device type, serial number and MCU id are all passed in one request, so a claim
            // is tied to a single device.
            zalbevanErrorCodes = this.ExecuteCloudOperation(() => this.PostRequest($"/api/linkedplugins/ClaimPluginLicense", deviceType, serialNumber, mcuId));

            if (zalbevanErrorCodes == ZalbevanErrorCodes.NoError)
            {
                Tracer.Trace($"{nameof(this.ClaimPluginLicenses)} finished successfully");
            }
            else
            {
                Tracer.Error($"{nameof(this.ClaimPluginLicenses)} unsuccessful: {zalbevanErrorCodes}");
            }

            return zalbevanErrorCodes;
        }

        /// <summary>
        /// Gets the licensed plugins for a certain device.
        /// </summary>
        /// <param name="deviceType">Type of the device.</param>
        /// <param name="licensedPlugins">The licenses of the plugin for this device.</param>
        /// <returns>
        /// The zalbevans error codes.
        /// </returns>
        public ZalbevanErrorCodes GetLicensedPluginsForDevice(DeviceType deviceType, out Dictionary<string, bool> licensedPlugins)
        {
            // Licenses are loaded lazily on first use, from the cloud or from the cache.
            if (!LicensesCollectionManager.IsInitialized)
            {
                InitLics();
            }

            // Checked again because InitLics can leave the manager uninitialized when the cloud
            // call fails and no cached licenses exist.
            if (!LicensesCollectionManager.IsInitialized)
            {
                Tracer.Error($"{nameof(this.GetLicensedPluginsForDevice)} unsuccessful: licenses are not initialized");
                // The out parameter must be assigned on every return, so an empty dictionary
                // stands for "no licensed plugins".
                licensedPlugins = new Dictionary<string, bool>();
                return ZalbevanErrorCodes.CustomError;
            }


            licensedPlugins = LicensesCollectionManager.GetLicensedPluginsForDevice(deviceType);

            // Checked once more after the lookup, so a manager that is no longer initialized is
            // reported as CustomError even though licensedPlugins was already filled.
            if (!LicensesCollectionManager.IsInitialized)
            {
                return ZalbevanErrorCodes.CustomError;
            }

            return ZalbevanErrorCodes.NoError;
        }

        /// <summary>
        /// Inits the licenses manager.
        /// </summary>
        private ZalbevanErrorCodes InitLics()
        {
            Tracer.Trace($"Called {nameof(ZalbevanCloudClient.InitLics)}...");
            ZalbevanErrorCodes zalbevanErrorCodes = default;

            // The cloud is tried first; when it succeeds the manager is expected to be initialized
            // and the cache is skipped.
            zalbevanErrorCodes = this.ExecuteCloudOperation(() => this.RunCloudOperationAsync());

            if (LicensesCollectionManager.IsInitialized)
            {
                // Returns the cloud error code rather than NoError, so a cloud call that reported
                // an error but still initialized the manager is passed on as is.
                return zalbevanErrorCodes;
            }

            List<License> licenses = new List<License>();

            // Fallback when the cloud could not provide licenses, for example while offline.
            bool existingLicenses = this.TryToGetCachedLicenses(out licenses);
            if (!existingLicenses)
            {
                Tracer.Trace($"ZalbevanCloudClient.GetLicensedPluginsForDevices unsuccessful, no cached licenses");
                // With neither cloud nor cached licenses, the cloud's error code is passed on and
                // the manager stays uninitialized.
                return zalbevanErrorCodes;
            }

            LicensesCollectionManager.Init(licenses);

            Tracer.Trace($"GetLicensedPluginsForDevices finished successfully with cached licenses");

            // NoError is returned because cached licenses were loaded, even though the cloud
            // operation itself failed.
            return ZalbevanErrorCodes.NoError;
        }

        /// <summary>
        /// Notifies the zalbevan cloud of the devices being used by the zalbevan service.
        /// </summary>
        /// <param name="devices">The devices.</param>
        /// <returns>
        /// The error code of the request.
        /// </returns>
        public ZalbevanErrorCodes ReportDevicesInUse(object devices)
        {
            Tracer.Trace($"Called {nameof(ZalbevanCloudClient.ReportDevicesInUse)}...");

            // devices is sent as given; its shape is decided by the caller and the serializer used
            // in PostRequest.
            return this.ExecuteCloudOperation(() => this.PostRequest($"/api/usage/ReportDevicesInUse", devices));
        }

        /// <summary>
        /// Makes a get request to the cloud.
        /// </summary>
        /// <returns>
        /// Task to be waited on.
        /// </returns>
        private async Task<HttpResponseMessage> FetchResponseAsync()
        {
            // This is the licenses endpoint; the path is relative to the HttpClient's base
            // address.
            HttpResponseMessage httpResponseMessage = await this.HttpClient.GetAsync("api/licenses").ConfigureAwait(false);
            return httpResponseMessage;
        }

        /// <summary>
        /// Reads the content of the response and stores it as data.
        /// </summary>
        /// <param name="httpResponseMessage">The response to read.</param>
        private async void StoreResponseDataAsync(HttpResponseMessage httpResponseMessage)
        {
            string content = await httpResponseMessage.Content.ReadAsStringAsync();
            this.SetData("error", content);
        }
    }
}
