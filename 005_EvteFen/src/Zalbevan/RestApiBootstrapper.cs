namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Text;
    using Nancy;
    using Nancy.Bootstrapper;
    using Nancy.Json;
    using Nancy.TinyIoc;


    public class RestApiBootstrapper : DefaultNancyBootstrapper
    {
        private readonly RestApiContext _restApiContext;


        public RestApiBootstrapper(RestApiContext restApiContext)
        {
            this._restApiContext = restApiContext;

            // Error traces stay enabled, so exception details can reach the response.
            StaticConfiguration.DisableErrorTraces = false;
        }


        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            // Registers the given instance, so every module shares the same context rather than a
            // new one.
            container.Register<IRestApiContext, RestApiContext>(this._restApiContext);
        }


        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            pipelines.BeforeRequest += this.TraceRequest;
            pipelines.AfterRequest += this.TraceResponse;
            pipelines.OnError += this.TraceError;

            // Raises the JSON serializer limit to 4 MB (4 * 1024 * 1024 = 4194304 characters) for
            // large responses.
            JsonSettings.MaxJsonLength = 4 * 1024 * 1024;
        }


        private Response TraceRequest(NancyContext context)
        {
            Tracer.Trace($"{context.Request.Method} {context.Request.Url}");
            // Returning null lets the request continue to its route.
            return null;
        }


        private void TraceResponse(NancyContext context)
        {
            string StreamToString(Action<Stream> streamAction)
            {
                using (var stream = new MemoryStream())
                {
                    streamAction(stream);

                    var length = stream.Length;
                    const int MaxLength = 256;
                    var value = Encoding.UTF8.GetString(stream.ToArray());
                    // Shows the full byte length, then at most 256 characters of text, adding
                    // "..." when the length exceeds 256; e.g. 300 bytes gives "300 " plus 256
                    // characters and "...".
                    return $"{length} {value.Substring(0, Math.Min(MaxLength, value.Length))}{((length > MaxLength) ? "..." : "")}";
                }
            }

            var contentType = context.Response.ContentType;
            // Only HTML and JSON bodies are rendered into the trace; other types log just the
            // content type. Rendering runs Contents into a separate stream.
            var content = (contentType.StartsWithNoCase("text/html") || contentType.StartsWithNoCase("application/json")) ? StreamToString(context.Response.Contents) : context.Response.ContentType;

            this.TraceResponse(context.Response.StatusCode, content);
        }


        private object TraceError(NancyContext context, Exception ex)
        {
            // ArgumentException maps to 400; every other exception maps to 500.
            var httpStatusCode = (ex is ArgumentException) ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError;

            this.TraceResponse(httpStatusCode, ex.Message);

            // Items.Add throws if these keys already exist on the context.
            context.Items.Add("ERROR_EXCEPTION", ex);
            context.Items.Add("ERROR_TRACE", ex.Message);

            return new Response() { StatusCode = httpStatusCode, ReasonPhrase = ex.Message };
        }


        private void TraceResponse(HttpStatusCode httpStatusCode, string content)
        {
            Tracer.Trace($"[{(int)httpStatusCode} {httpStatusCode}] {content}");
        }
    }
}
