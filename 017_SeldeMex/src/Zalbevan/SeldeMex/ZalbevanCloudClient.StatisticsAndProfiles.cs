/*
 * Sends usage statistics to the cloud service and uploads, downloads and deletes user profiles
 * there over HTTP. The statistics post builds its own HttpClient with a logging handler and the
 * base URL from ServiceHelpers, while the profile calls share this.HttpClient. Each method hands
 * the raw HttpResponseMessage back to its caller.
 */
namespace Zalbevan.SeldeMex
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;

    using Zalbevan.SeldeMex.Interfaces;

    using Newtonsoft.Json;
    using System.Linq;

    using Service;
    using EvteFen;
    using System.IO;

    public partial class ZalbevanCloudClient : ZalbevanCloudClientBase, IZalbevanCloud
    {
        private async Task<HttpResponseMessage> SendStatisticsPostRequestAsync(String updateStatisticsRequest)
        {
            HttpClient httpClient = new HttpClient(new HttpClientLogger()) { BaseAddress = new Uri(ServiceHelpers.GetCloudBaseUrl()) };
            // The string is serialized again, so the body is a quoted, escaped JSON string value
            // rather than the request text as given.
            var response = await httpClient.PostAsync(LocalSettings.CloudSettingsSendStatistics, new StringContent(JsonConvert.SerializeObject(updateStatisticsRequest), Encoding.UTF8, LocalSettings.ContentTypeJson)).ConfigureAwait(false);

            // The body is read before the status check so failure text can be logged; on success
            // it is read and dropped.
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                Tracer.Error(LocalSettings.Cloud2UpdateStatisticsLogTitle + content);
            }

            return response;
        }
    }

    public partial class ZalbevanCloudClient
    {
        public async Task<HttpResponseMessage> UploadUserProfileStream(MemoryStream uploadUserProfileStream, String userProfileName)
        {
            // UTC ticks (100-nanosecond units) go into the form as the profile's saved timestamp.
            var savedTimestampTemp = DateTime.UtcNow.Ticks;
            using (var multiPartContent = new MultipartFormDataContent())
            {
                var stringContent = new StringContent(savedTimestampTemp.ToString());
                multiPartContent.Add(stringContent, LocalSettings.FormDataTimestampName);

                // ToArray copies the whole buffer regardless of the stream's Position.
                var byteArray = uploadUserProfileStream.ToArray();
                // The count is the full array length, so the offset must be zero or the range
                // overruns the array.
                using (var fileContent = new ByteArrayContent(byteArray, LocalSettings.FileContentZero, byteArray.Length))
                {
                    fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(LocalSettings.FileContentMediaType);
                    multiPartContent.Add(fileContent, LocalSettings.FormDataUserProfileName, userProfileName);

                    // Awaiting inside both using blocks keeps the content alive until the send
                    // completes.
                    return await this.HttpClient.PostAsync(LocalSettings.CloudSettingsUploadConfiguration, multiPartContent).ConfigureAwait(false);
                }
            }
        }
    }

    public partial class ZalbevanCloudClient
    {
        public async Task<HttpResponseMessage> DeleteUserProfile(String userProfile)
        {
            // The profile name is appended to the path unescaped.
            return await this.HttpClient.DeleteAsync(LocalSettings.CloudSettingsDeleteConfiguration + userProfile).ConfigureAwait(false);
        }
    }

    public partial class ZalbevanCloudClient
    {
        public async Task<HttpResponseMessage> DownloadUserProfileStream(MemoryStream downloadUserProfileStream, String userProfileName, Int64 savedTameTicks)
        {
            var response = await this.HttpClient.GetAsync(String.Format(LocalSettings.CloudSettingsDownloadConfiguration, userProfileName, savedTameTicks)).ConfigureAwait(false);

            // The body is copied whatever the status code, and the destination is left positioned
            // at its end.
            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                await stream.CopyToAsync(downloadUserProfileStream);
            }

            return response;
        }
    }
}
