/*
 * Wraps cloud account operations in calls that return a ZalbevanErrorCodes value and hand data
 * back through out parameters or caller-supplied streams. Most cloud calls go through
 * ExecuteCloudOperation. It takes a delegate that builds and sends an HttpRequestMessage, and an
 * optional delegate that reads the HttpResponseMessage into local variables captured by the
 * lambda. The method copies those locals to its outputs after the call returns. Every method that
 * takes a userEmail first checks it with EmailEqualsUserEmail and returns WebException without any
 * request when it does not match. SignIn and SignOut reset LicensesCollectionManager before
 * running.
 */
namespace Zalbevan.SeldeMex
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IdentityModel.Tokens.Jwt;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;

    using Zalbevan.SeldeMex.Infrastructure;
    using Zalbevan.SeldeMex.Interfaces;
    using Zalbevan.SeldeMex.Local;
    using Zalbevan.SeldeMex.Lics;
    using Zalbevan.SeldeMex.POCOs;
    using Zalbevan.SeldeMex.Responses;

    using Microsoft.IdentityModel.Tokens;

    using Newtonsoft.Json;

    public partial class ZalbevanCloudClient : ZalbevanCloudClientBase, IZalbevanCloud
    {
        public ZalbevanCloudClient(HttpMessageHandler httpMessageHandler = null)
            : base(httpMessageHandler)
        {
        }

        /// <summary>
        /// Reads the offline user id from local data only, with no cloud call. An empty or
        /// whitespace-only value gives NoContent, though the out parameter still carries whatever
        /// was read.
        /// </summary>
        public ZalbevanErrorCodes GetOfflineUserId(out String offlineUserId)
        {
            Tracer.Trace($"Start");

            offlineUserId = this.GetData(Statics.OfflineUserIdFileName);
            if (String.IsNullOrWhiteSpace(offlineUserId))
            {
                return ZalbevanErrorCodes.NoContent;
            }

            return ZalbevanErrorCodes.Success;
        }

        public ZalbevanErrorCodes GetUserData(out UserDataResult userDataResult)
        {
            Tracer.Trace($"Start");
            userDataResult = new UserDataResult();

            // The response reader stores the raw JSON body under UserInfoFileName, so the local
            // read further down sees the fresh profile. The request sits in a using block, so it
            // is disposed once SendAsync completes.
            ZalbevanErrorCodes resultFromCloud = this.ExecuteCloudOperation(async () => {
                using (var request = new HttpRequestMessage(HttpMethod.Get, _path))
                {
                    this.AttachAuthorizationHeaders(request);

                    return await this._httpClient.SendAsync(request);
                }
            }, async httpResponseMessage => {
                String responseContent = await httpResponseMessage.Content.ReadAsStringAsync();
                Tracer.Trace($"Response: {responseContent}");
                this.SetData(Statics.UserInfoFileName, responseContent);
            }, true);

            Tracer.Trace($"{resultFromCloud}");

            // The profile comes from the locally stored user info, which the response above renews, so
            // data can be returned even when the cloud call failed; the cloud result only sets the
            // online flag passed to UserDataResult.
            String responseFromServer = this.GetData(Statics.UserInfoFileName);
            UserDataResponse deserializedResponse = !String.IsNullOrWhiteSpace(responseFromServer) ? JsonConvert.DeserializeObject<UserDataResponse>(responseFromServer) : new UserDataResponse();

            // An empty stored profile gives NoContent with the empty UserDataResult created at the
            // start, whatever the cloud result was.
            if (String.IsNullOrWhiteSpace(responseFromServer))
            {
                return ZalbevanErrorCodes.NoContent;
            }

            // The online flag is true only when the cloud call itself returned Success. For
            // example, a failed call with a stored profile still returns Success here, with the
            // flag false.
            userDataResult = new UserDataResult(deserializedResponse.Email, deserializedResponse.FirstName, deserializedResponse.LastName, deserializedResponse.DisplayName, resultFromCloud == ZalbevanErrorCodes.Success, deserializedResponse.HasDeveloperProfile);
            return ZalbevanErrorCodes.Success;
        }

        public ZalbevanErrorCodes GetLatestUpdate(string packageType, out UpdateResponse updateResponse)
        {
            // Placeholder returned when the server sends nothing or the reader never runs: empty
            // strings, zero and an empty byte array.
            UpdateResponse responseFromCloud = new UpdateResponse(String.Empty, String.Empty, String.Empty, 0, new Byte[0]);
            // Starts at OK and is changed only by the response reader, so a call that never
            // reaches the reader does not take the NoContent branch below.
            HttpStatusCode statusCode = HttpStatusCode.OK;

            Tracer.Trace($"Try to get latest update for package type! {packageType}");

            // execute request
            ZalbevanErrorCodes resultFromCloud = this.ExecuteCloudOperation(async () => {
                // create a request
                String additionalUrl = $"?packageType={packageType}&updateChannel={UpdateChannel}";

                // No authorization header is attached here, unlike the user calls. The query
                // carries the package type and UpdateChannel.
                var request = new HttpRequestMessage(HttpMethod.Get, _path + additionalUrl);
                return await this._httpClient.SendAsync(request);
            }, async httpResponseMessage =>
            {
                statusCode = httpResponseMessage.StatusCode;

                String responseFromServer = await httpResponseMessage.Content.ReadAsStringAsync();
                Tracer.Trace($"Raw response from update-server {responseFromServer}");

                // if no update is required, no data is sent back
                if (statusCode == HttpStatusCode.NoContent)
                {
                    return;
                }

                // deserialize response from server to POCO
                responseFromCloud = JsonConvert.DeserializeObject<UpdateResponse>(responseFromServer);
            }, false);

            // NoContent takes precedence over resultFromCloud, so a 204 answer returns NoContent
            // with the placeholder response even if the operation reported Success.
            if ((Int32)statusCode == (Int32)HttpStatusCode.NoContent)
            {
                Tracer.Trace("No content");

                updateResponse = responseFromCloud;
                return ZalbevanErrorCodes.NoContent;
            }

            // On any other outcome, the caller gets whatever the reader deserialized, or the
            // placeholder if the reader never ran, together with the operation's code.
            updateResponse = responseFromCloud;
            if (resultFromCloud == ZalbevanErrorCodes.Success)
            {
                Tracer.Trace("Latest update received");
                return resultFromCloud;
            }

            Tracer.Error("Something went wrong");
            return resultFromCloud;
        }

        /// <summary>
        /// Posts the statistics as UTF-8 JSON. No response reader is given, so only the operation's
        /// code reports the outcome.
        /// </summary>
        public ZalbevanErrorCodes SendFirmwareUpdateStatistics(UpdateStatisticsRequest updateStatisticsRequest)
        {
            Tracer.Trace("Start");

            return this.ExecuteCloudOperation(async () => {
                var request = new HttpRequestMessage(HttpMethod.Post, _path);
                var json = JsonConvert.SerializeObject(updateStatisticsRequest);
                var data = new StringContent(json, Encoding.UTF8, "application/json");

                request.Content = data;
                return await this._httpClient.SendAsync(request);
            }, null, false);
        }

        /// <summary>
        /// The license cache is reset before the sign-out runs, so it is cleared even when
        /// ExecuteSignOut fails.
        /// </summary>
        public ZalbevanErrorCodes SignOut()
        {
            // clear cache
            LicensesCollectionManager.Reset();

            // execute sign out
            return this.ExecuteSignOut();
        }

        /// <summary>
        /// Clearing first drops licenses cached for a previous account before the new sign-in,
        /// whether or not the sign-in succeeds.
        /// </summary>
        public ZalbevanErrorCodes SignIn(String email, String password)
        {
            // clear cache
            LicensesCollectionManager.Reset();

            // execute sign in
            return this.ExecuteSignIn(email, password);
        }

        public ZalbevanErrorCodes UploadUserProfile(
            string userEmail,
            string userProfileName,
            System.IO.MemoryStream uploadUserProfileStream,
            out long savedTimestamp)
        {
            Tracer.Trace("Start");

            // A mismatched email stops before any request and reports WebException with a zero
            // timestamp.
            if (!this.EmailEqualsUserEmail(userEmail))
            {
                savedTimestamp = default(long);
                return ZalbevanErrorCodes.WebException;
            }

            // A local is needed because a lambda cannot assign an out parameter. The reader writes
            // here, and the value is copied out afterwards.
            Int64 savedTimestampTemp = default(long);

            // The cloud answers the ticks that the profile was saved with.
            ZalbevanErrorCodes resultFromCloud = this.ExecuteCloudOperation(() => this.UploadUserProfileStream(uploadUserProfileStream, userProfileName), async httpResponseMessage => {
                // A body that does not parse as Int64 leaves savedTimestampTemp at zero, since
                // TryParse writes zero on failure.
                Int64.TryParse(await httpResponseMessage.Content.ReadAsStringAsync(), out savedTimestampTemp);
            }, true);

            savedTimestamp = savedTimestampTemp;
            return resultFromCloud;
        }

        public ZalbevanErrorCodes DeleteUserProfile(string userEmail, string userProfile)
        {
            Tracer.Trace("Start");

            if (!this.EmailEqualsUserEmail(userEmail))
            {
                return ZalbevanErrorCodes.WebException;
            }

            return this.ExecuteCloudOperation(async () => {
                // The target is _path, then ZalbevanUserProfileObjectsMidUrl, then the profile
                // name.
                var request = new HttpRequestMessage(HttpMethod.Delete, _path + Statics.ZalbevanUserProfileObjectsMidUrl + userProfile);
                // Profile calls ask for the active token through shouldUseActiveToken, unlike
                // GetUserData and the settings upload, which use the default.
                this.AttachAuthorizationHeaders(request, shouldUseActiveToken: true);

                return await this._httpClient.SendAsync(request);
            }, null, true);
        }

        public ZalbevanErrorCodes DownloadUserProfile(
            String userEmail,
            String userProfileName,
            System.IO.MemoryStream downloadUserProfileStream,
            Int64 savedTameTicks = default(long))
        {
            Tracer.Trace("Start");

            if (!this.EmailEqualsUserEmail(userEmail))
            {
                return ZalbevanErrorCodes.WebException;
            }

            // savedTameTicks defaults to zero and is passed to DownloadUserProfileStream along
            // with the caller's stream and the profile name.
            return this.ExecuteCloudOperation(() => this.DownloadUserProfileStream(downloadUserProfileStream, userProfileName, savedTameTicks), null, true);
        }

        public ZalbevanErrorCodes GetSavedUserProfileNames(string userEmail, out Dictionary<string, long> savedUserProfiles)
        {
            Tracer.Trace("Start");

            // The out dictionary stays empty on every path that is not Success, including the
            // email mismatch, because returnedList is copied only on Success.
            savedUserProfiles = new Dictionary<string, long>();
            Dictionary<String, Int64> returnedList = new Dictionary<string, long>();

            if (!this.EmailEqualsUserEmail(userEmail))
            {
                return ZalbevanErrorCodes.WebException;
            }

            ZalbevanErrorCodes resultFromCloud = this.ExecuteCloudOperation(async () => {
                var request = new HttpRequestMessage(HttpMethod.Get, _path + Statics.ZalbevanUserProfileObjectsMidUrl);
                this.AttachAuthorizationHeaders(request, shouldUseActiveToken: true);

                return await this._httpClient.SendAsync(request);
            }, async httpResponseMessage => {
                String responseFromServer = await httpResponseMessage.Content.ReadAsStringAsync();
                Tracer.Trace($"Response from server: {responseFromServer}");

                // The body is read as a JSON object mapping each profile name to an Int64 value.
                returnedList = JsonConvert.DeserializeObject<Dictionary<String, Int64>>(responseFromServer);
            }, true);

            if (resultFromCloud == ZalbevanErrorCodes.Success)
            {
                savedUserProfiles = returnedList;
                Tracer.Trace("openObjectUrl");
                return resultFromCloud;
            }

            Tracer.Error("Something went wrong");
            return resultFromCloud;
        }

        public ZalbevanErrorCodes GetUserPluginLicenses(string userEmail, out UserPluginLicensesResponse userPluginLicensesResponse)
        {
            Tracer.Trace("Start");

            if (!this.EmailEqualsUserEmail(userEmail))
            {
                // An email mismatch returns an empty device list and a count of zero.
                userPluginLicensesResponse = new UserPluginLicensesResponse(new List<ZalbevanDeviceWithLicenses>(), 0);
                return ZalbevanErrorCodes.WebException;
            }

            // Default used when the reader never runs: an empty list and zero.
            Tuple<List<ZalbevanDeviceWithLicenses>, Int32> deserializedResponse = new Tuple<List<ZalbevanDeviceWithLicenses>, int>(new List<ZalbevanDeviceWithLicenses>(), 0);

            ZalbevanErrorCodes resultFromCloud = this.ExecuteCloudOperation(async () => {
                // This call uses a fixed path asking for page 0 rather than _path.
                var request = new HttpRequestMessage(HttpMethod.Get, "/api/1.0/device/licences/info?page=0");
                this.AttachAuthorizationHeaders(request);

                return await this._httpClient.SendAsync(request);
            }, async httpResponseMessage => {
                String responseFromServer = await httpResponseMessage.Content.ReadAsStringAsync();
                Tracer.Trace($"Response from server: {responseFromServer}");

                deserializedResponse = JsonConvert.DeserializeObject<Tuple<List<ZalbevanDeviceWithLicenses>, Int32>>(responseFromServer);
            }, true);

            // Built on every path, so a failed call still hands back the empty default from above.
            userPluginLicensesResponse = new UserPluginLicensesResponse(deserializedResponse.Item1, deserializedResponse.Item2);

            if (resultFromCloud == ZalbevanErrorCodes.Success)
            {
                Tracer.Trace("openObjectUrl");
                return resultFromCloud;
            }

            Tracer.Error("Something went wrong");

            return resultFromCloud;
        }

        public ZalbevanErrorCodes DownloadPluginSettings(string settingsFileName, System.IO.MemoryStream memoryStream)
        {
            Tracer.Trace("Start");

            // Unlike DownloadUserPluginSettings, which fetches through the same GetSetting call,
            // this skips the email check. The bytes are written at the stream's current position.
            return this.ExecuteCloudOperation(() => this.GetSetting(settingsFileName), async httpResponseMessage => {
                Byte[] settings = await httpResponseMessage.Content.ReadAsByteArrayAsync();
                memoryStream.Write(settings, 0, settings.Length);
            }, true);
        }

        public ZalbevanErrorCodes UploadUserPluginSettings(string userEmail, string settingsFileName, System.IO.MemoryStream memoryStream)
        {
            Tracer.Trace("Start");

            if (!this.EmailEqualsUserEmail(userEmail))
            {
                return ZalbevanErrorCodes.WebException;
            }

            return this.ExecuteCloudOperation(async () => {
                // The target joins _path, SettingsFolderName and the file name directly. ToArray
                // sends the whole stream regardless of its Position.
                var request = new HttpRequestMessage(HttpMethod.Post, _path + SettingsFolderName + settingsFileName);
                this.AttachAuthorizationHeaders(request);

                var data = new ByteArrayContent(memoryStream.ToArray());
                data.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                request.Content = data;
                return await this._httpClient.SendAsync(request);
            }, null, true);
        }

        public ZalbevanErrorCodes DownloadUserPluginSettings(string userEmail, string settingsFileName, MemoryStream memoryStream)
        {
            Tracer.Trace("Start");

            if (!this.EmailEqualsUserEmail(userEmail))
            {
                return ZalbevanErrorCodes.WebException;
            }

            // The write leaves the caller's stream positioned after the new bytes, so reading them
            // back needs Position reset first.
            return this.ExecuteCloudOperation(() => this.GetSetting(settingsFileName), async httpResponseMessage => {
                Byte[] settings = await httpResponseMessage.Content.ReadAsByteArrayAsync();
                memoryStream.Write(settings, 0, settings.Length);
            }, true);
        }

        public ZalbevanErrorCodes DownloadLinkedAccounts(string userEmail, out string linkedAccountsJson, String accountType, DateTime timestamp)
        {
            Tracer.Trace("Start");

            if (!this.EmailEqualsUserEmail(userEmail))
            {
                linkedAccountsJson = String.Empty;
                return ZalbevanErrorCodes.WebException;
            }

            // No response reader is passed. GetAccounts takes the account type and timestamp and
            // keeps the response itself.
            ZalbevanErrorCodes resultFromCloud = this.ExecuteCloudOperation(() => this.GetAccounts(accountType, timestamp), null, true);

            // GetAccounts keeps what it read, or null when the cloud did not answer them.
            linkedAccountsJson = this.accountsResult ?? String.Empty;
            return resultFromCloud;
        }

    }
}
