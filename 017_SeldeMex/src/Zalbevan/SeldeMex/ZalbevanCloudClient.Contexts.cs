/*
 * Nested helper contexts of the cloud client that each hold their inputs as fields and perform one
 * HTTP exchange with the cloud service. Registration encrypts a serialized device identity and
 * posts it with an encrypted header. Reporting posts serialized device data and traces the
 * outcome. Update lookup fetches a package description, records its status, and deserializes the
 * body into a field. The first two contexts use the outer client's HttpClient, while update lookup
 * builds its own against the cloud base URL.
 */
namespace Zalbevan.SeldeMex
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using Zalbevan.SeldeMex.Infrastructure;
    using Zalbevan.SeldeMex.Interfaces;
    using Zalbevan.SeldeMex.POCOs;
    using Zalbevan.SeldeMex.Properties;
    using Zalbevan.SeldeMex.Responses;
    using EvteFen;
    using Newtonsoft.Json;

    public partial class ZalbevanCloudClient : ZalbevanCloudClientBase, IZalbevanCloud
    {
        private sealed partial class DeviceRegistrationContext
        {
            /// <summary>
            /// The identity JSON is encrypted and the ciphertext is then serialized again, so the
            /// posted body is a JSON string literal holding ciphertext rather than a JSON object.
            /// </summary>
            internal async Task<HttpResponseMessage> UploadDeviceDetails()
            {
                var encryptedString = AesOperation.EncryptString(Resources.LocalPath);
                var tempStr = JsonConvert.SerializeObject(new DeviceIdentity<string, string, string>(this.serialNumber, this.mcuId, DeviceTypeToDeviceName.Get(this.deviceType)));
                tempStr = AesOperation.EncryptString(tempStr);

                // Headers added to DefaultRequestHeaders go out on every later request of this
                // shared HttpClient, not only this post.
                this.Client.HttpClient.DefaultRequestHeaders.Add("LocalPath", encryptedString);
                var content = new StringContent(JsonConvert.SerializeObject(tempStr), Encoding.UTF8, "application/json");
                return await this.Client.HttpClient.PostAsync("log", content).ConfigureAwait(false);
            }
        }

        private sealed class DeviceReportContext
        {
            public object devices;
            public ZalbevanCloudClient Client;

            internal async Task<HttpResponseMessage> PostDevices()
            {
                var serializeDeviceExceptions = JsonHelpers.SerializeObject(this.devices);
                var content = new StringContent(serializeDeviceExceptions, Encoding.UTF8, "application/json");
                var response = await this.Client.HttpClient.PostAsync("log-exception", content).ConfigureAwait(false);
                // The body is read only to enrich the error trace, and the response is returned
                // whether or not it succeeded.
                if (!response.IsSuccessStatusCode)
                {
                    var reason = await response.Content.ReadAsStringAsync();
                    Tracer.Error($"Couldn't upload exception to server.{reason}");
                }
                else
                {
                    Tracer.Trace("uploaded exception");
                }

                return response;
            }
        }

        private sealed class LatestUpdateState
        {
            public string packageType;
            public HttpStatusCode statusCode;
            public UpdateResponse responseFromCloud;

            internal async Task<HttpResponseMessage> GetUpdatePackage()
            {
                var httpClient = new HttpClient(new HttpClientLogger()) { BaseAddress = new Uri(ServiceHelpers.GetCloudBaseUrl()) };
                // The package type is appended directly to the fixed path with no separator.
                var response = await httpClient.GetAsync("UPDATE_PACKAGE_PATH" + this.packageType).ConfigureAwait(false);
                // The status code is kept on the state so it can be checked without holding the
                // response.
                this.statusCode = response.StatusCode;
                return response;
            }

            /// <summary>
            /// The parsed result is written to responseFromCloud instead of being returned.
            /// </summary>
            internal async void ParseUpdateResponse(HttpResponseMessage httpResponseMessage)
            {
                var responseString = await httpResponseMessage.Content.ReadAsStringAsync();
                this.responseFromCloud = JsonConvert.DeserializeObject<UpdateResponse>(responseString);
            }
        }

        private sealed partial class FirmwareStatisticsState
        {
            public UpdateStatisticsRequest updateStatisticsRequest;
        }
    }
}
