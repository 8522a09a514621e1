/*
 * Sends requests through the client's shared HttpClient to read accounts and settings, save linked
 * accounts, look up licenses by serial number and link a device to a user. The two reads keep the
 * response body in the accountsResult and cloudSettings instance fields and return the raw
 * response, so a caller awaits the call, checks the status, then reads the field. A failed read
 * sets its field to null, replacing any earlier value.
 */
namespace Zalbevan.SeldeMex
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using Zalbevan.SeldeMex.Interfaces;
    using Zalbevan.SeldeMex.POCOs;
    using Newtonsoft.Json;

    public partial class ZalbevanCloudClient : ZalbevanCloudClientBase, IZalbevanCloud
    {
        public async Task<HttpResponseMessage> GetAccounts(string accountType, DateTime timestamp)
        {
            HttpResponseMessage response = null;
            string accountsResult = null;
            // The URL template's two format arguments are the account type and the timestamp's
            // tick count.
            response = await this.HttpClient
                                 .GetAsync(string.Format(CheckApiUrl, accountType, timestamp.Ticks))
                                 .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                accountsResult = await response.Content.ReadAsStringAsync();
            }

            // Overwritten on every call: a non-success status leaves null here, not the earlier
            // result.
            this.accountsResult = accountsResult;
            return response;
        }

        public async Task<HttpResponseMessage> SaveLinkedAccounts(string accountType, DateTime timestamp, string linkedAccountsJson)
        {
            // The string argument goes through JsonConvert.SerializeObject before it is sent as
            // the UTF-8 JSON body.
            var response = await this.HttpClient
                .PostAsync(string.Format(LinkedAccountsApiUrl, accountType, timestamp.Ticks), new StringContent(JsonConvert.SerializeObject(linkedAccountsJson), Encoding.UTF8, "application/json"))
                .ConfigureAwait(false);
            return response;
        }

        public async Task<HttpResponseMessage> GetCloudSettings(string accountType)
        {
            HttpResponseMessage response = null;
            string cloudSettings = null;

            // The account type is appended directly to the settings URL, so it must already be in
            // URL-ready form.
            response = await this.HttpClient.GetAsync(string.Concat(UserSettingsApiUrl, accountType))
                                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                cloudSettings = await response.Content.ReadAsStringAsync();
            }

            this.cloudSettings = cloudSettings;
            return response;
        }

        public async Task<List<UnclaimedLicenesPerSerialNumber>> GetUnclaimedLicensesBySerialNumber(List<string> serialNumbers)
        {
            // A non-success status gives null, so callers must tell null apart from an empty list.
            var response = await this.HttpClient.PostAsync("/userSettings/licensecheck/claimed", new StringContent(JsonConvert.SerializeObject(serialNumbers), Encoding.UTF8, "application/json")).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<UnclaimedLicenesPerSerialNumber>>(result);
            }

            return null;
        }

        public async Task<HttpResponseMessage> LinkDeviceToAccount(string accesToken, string userId, string deviceName, string serialNumber, string mcuId, DeviceType deviceType)
        {
            // The product type fields are fixed, and the deviceType parameter does not reach this
            // object.
            var content = new Device
            {
                DeviceName = deviceName,
                MCU_Id = mcuId,
                SerialNumber = serialNumber,
                ProductType = "Logi Option+",
                GuestProductType = "Logi Option+",
            };

            // This PostAsync overload takes the URL, userId, device object and access token.
            var response = await this.HttpClient.PostAsync(LinkDeviceApiUrl, userId, content, accesToken);
            return response;
        }
    }
}
