namespace Zalbevan.SeldeMex
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;

    using Newtonsoft.Json;

    internal static class HttpClientExtensions
    {
        /// <summary>
        /// Posts the content as JSON to the address of the user's id, with the user's access token.
        /// </summary>
        public static Task<HttpResponseMessage> PostAsync(this HttpClient httpClient, String url, String userId, Object content, String accessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, String.Format(url, userId))
            {
                Content = new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return httpClient.SendAsync(request);
        }
    }
}
