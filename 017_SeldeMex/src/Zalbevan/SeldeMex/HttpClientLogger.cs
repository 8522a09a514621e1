/*
 * Wraps a fresh HttpClientHandler so each request sent through it is traced twice: before sending
 * (method and URI, the message, any body, an end marker), then the same for the response.
 */
namespace Zalbevan.SeldeMex
{
    using System;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class HttpClientLogger : DelegatingHandler
    {
        /// <summary>
        /// Chaining to a new HttpClientHandler makes this the innermost delegating step, so no
        /// InnerHandler has to be assigned.
        /// </summary>
        public HttpClientLogger()
            : base(new HttpClientHandler())
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Tracer.Trace(string.Format(ResourceStrings.GetString(DataAccess.ReadInt(7)), request.Method, request.RequestUri));
            Tracer.Trace(request.ToString());
            if (request.Content != null)
            {
                Tracer.Trace(await request.Content.ReadAsStringAsync());
            }
            Tracer.Trace(ResourceStrings.GetString(DataAccess.ReadInt(10)));

            // Execute HTTP request
            var response = await base.SendAsync(request, cancellationToken);

            // The response heading reuses the request's method and URI, pairing each response
            // trace with its request.
            Tracer.Trace(string.Format(ResourceStrings.GetString(DataAccess.ReadInt(12)), request.Method, request.RequestUri));
            Tracer.Trace(response.ToString());
            if (response.Content != null)
            {
                Tracer.Trace(await response.Content.ReadAsStringAsync());
            }
            Tracer.Trace(ResourceStrings.GetString(DataAccess.ReadInt(14)));

            return response;
        }
    }
}
