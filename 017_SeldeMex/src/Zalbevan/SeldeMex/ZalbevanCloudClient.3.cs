/*
 * Wraps calls to the cloud REST API, each run through Task.Run on the shared HttpClient. getAll
 * first requests "/api/1.0/me" and then checks sign-in. When sign-in succeeds, it loads the
 * grouped licenses into the cached licenses and into LicensesCollectionManager.
 * getSubscriptionPortal and GetFirstPageDevicesWithLicenses turn JSON bodies into a name-to-number
 * dictionary, or into a device list with an available count. GetSetting downloads a settings file
 * and throws WebException unless the body is non-empty and the status is exactly 200.
 */
namespace Zalbevan.SeldeMex
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Zalbevan.SeldeMex.Interfaces;
    using Zalbevan.SeldeMex.Lics;
    using Zalbevan.SeldeMex.POCOs;
    using Newtonsoft.Json;

    public partial class ZalbevanCloudClient : ZalbevanCloudClientBase, IZalbevanCloud
    {
        private async Task<HttpResponseMessage> getAll()
        {
            var task = await System.Threading.Tasks.Task.Run(async () =>
            {
                // This first response is what the caller gets when sign-in reports failure;
                // otherwise it is replaced by the licenses response.
                var response = await this.HttpClient.GetAsync("/api/1.0/me").ConfigureAwait(false);

                var signInResponse = this.ExecuteSignIn(null, null);
                // Any non-zero result from ExecuteSignIn is treated as not logged in, and the
                // license request is skipped.
                if (signInResponse != 0)
                {
                    Tracer.Trace("USER NOT LOGGED IN.");
                    return response;
                }

                response = await this.HttpClient.GetAsync("/api/1.0/licenses/grouped").ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        var licenses = JsonConvert.DeserializeObject<LicensesResponse>(await response.Content.ReadAsStringAsync());
                        // Both lists are cached even when empty, but LicensesCollectionManager is
                        // initialised only when the first list has entries.
                        this.SetCachedLicenses(licenses.Item1, licenses.Item2);

                        if (licenses.Item1.Count > 0)
                        {
                            LicensesCollectionManager.Init(licenses.Item1);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Parse failures, including a null body that makes licenses.Item1 throw,
                        // are only logged, and the response is still returned.
                        Tracer.Error(ex, "response -> error on extracting licenses.");
                    }
                }
                else
                {
                    Tracer.Warning($"response -> error={response.StatusCode}");
                }

                return response;
            }).ConfigureAwait(false);

            return task;
        }

        private async Task<Dictionary<string, long>> getSubscriptionPortal()
        {
            // Stays null if the request or the parse throws, so callers must handle a null result.
            Dictionary<string, long> returnedList = null;
            try
            {
                // The status code is not checked, so an error body that is not a JSON dictionary
                // throws during parsing and is logged.
                var response = await System.Threading.Tasks.Task.Run(async () => await this.HttpClient.GetAsync("/api/1.0/me").ConfigureAwait(false)).ConfigureAwait(false);

                Func<HttpResponseMessage, Task> readReturnedList = async httpResponseMessage =>
                {
                    var content = await httpResponseMessage.Content.ReadAsStringAsync();
                    returnedList = JsonConvert.DeserializeObject<Dictionary<string, long>>(content);
                };
                await readReturnedList(response).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "loadDataForMe -> ");
            }

            return returnedList;
        }

        public async Task<(List<ZalbevanDeviceWithLicenses> zalbevanDeviceWithLicenses, int available)> GetFirstPageDevicesWithLicenses()
        {
            Tuple<List<ZalbevanDeviceWithLicenses>, int> deserializedResponse = null;
            try
            {
                var response = await System.Threading.Tasks.Task.Run(async () => await this.HttpClient.GetAsync("/api/1.0/device/licences/info?page=0").ConfigureAwait(false)).ConfigureAwait(false);

                Func<HttpResponseMessage, Task> readDevices = async httpResponseMessage =>
                {
                    deserializedResponse = JsonConvert.DeserializeObject<Tuple<List<ZalbevanDeviceWithLicenses>, int>>(await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false));
                };
                await readDevices(response).ConfigureAwait(false);

                // If the body is the JSON literal null, deserializedResponse is null and this line
                // throws, which the catch logs and rethrows.
                return (deserializedResponse.Item1, deserializedResponse.Item2);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "response -> error on extract devices (rv, available).");
                // Unlike the other readers here, this method rethrows after logging, so callers
                // see the exception.
                throw;
            }
        }

        public async Task<HttpResponseMessage> GetSetting(string settingsFileName)
        {
            // The copy into this stream only serves to check that the body is non-empty; the
            // response itself is what gets returned.
            using (var memoryStream = new MemoryStream())
            {
                return await System.Threading.Tasks.Task.Run(async () =>
                {
                    var response = await this.HttpClient.GetAsync($"{SeldeMex.ForAdvocates.UserDataController.obsBaseUrl}{settingsFileName}").ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        // IsSuccessStatusCode accepts any 2xx status, but only 200 passes here; a
                        // 204, for example, falls through to the exception below.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            var contentStream = await response.Content.ReadAsStreamAsync();
                            await contentStream.CopyToAsync(memoryStream);
                            if (memoryStream.Length > 0)
                            {
                                return response;
                            }
                            else
                            {
                                throw new WebException("no content.");
                            }
                        }
                        throw new WebException("(ERROR=200) statusCode=" + response.StatusCode + (response.ReasonPhrase == null ? string.Empty : ", response_reasonPhrase=" + response.ReasonPhrase));
                    }

                    // For non-success statuses, the message includes the body, read synchronously
                    // through Result, and the request.
                    throw new WebException("content: " + response.Content.ReadAsStringAsync().Result + ", request: " + response.RequestMessage);
                }).ConfigureAwait(false);
            }
        }
    }
}
