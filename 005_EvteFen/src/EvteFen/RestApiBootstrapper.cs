/*
 * Configures the Nancy host so that the supplied context becomes the IRestApiContext that modules
 * such as ApplicationModule receive, and attaches tracing hooks to the request pipeline. Errors
 * are turned into bare responses whose status and reason phrase come from the exception.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Text;

    using global::Nancy;
    using global::Nancy.Bootstrapper;
    using global::Nancy.Json;
    using global::Nancy.TinyIoc;

    public partial class RestApiBootstrapper : DefaultNancyBootstrapper
    {
        private RestApiContext _restApiContext;

        public RestApiBootstrapper(RestApiContext restApiContext)
        {
            this._restApiContext = restApiContext;

            StaticConfiguration.DisableErrorTraces = true;
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            // Registers this instance itself, so every resolve returns the same context.
            container.Register<IRestApiContext, RestApiContext>(this._restApiContext);
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            // Keeps AsJson payloads of any size under the serializer's length limit.
            JsonSettings.MaxJsonLength = Int32.MaxValue;
            pipelines.BeforeRequest += this.TraceRequest;
            pipelines.AfterRequest += this.TraceResponse;
            pipelines.OnError += this.TraceError;
        }

        private Response TraceRequest(NancyContext context)
        {
            Tracer.Trace($"REST/I| {context.Request.Method} {context.Request.Url}");

            // Returning null lets Nancy go on to route the request instead of answering it here.
            return null;
        }

        private dynamic TraceError(NancyContext context, Exception ex)
        {
            // The as test also matches subclasses such as ArgumentNullException, so those map to
            // 400; everything else maps to 500.
            var httpStatusCode = ex as ArgumentException != null ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError;
            this.TraceResponse(httpStatusCode, ex.Message);

            // Keeps the message and the exception on the context under the engine's error keys.
            context.Items.Add(NancyEngine.ERROR_MESSAGE_KEY, ex.Message);
            {
                context.Items.Add(NancyEngine.ERROR_EXCEPTION_KEY, ex);
            }
            return new Response
            {
                StatusCode = httpStatusCode,
                ReasonPhrase = ex.Message
            };
        }

        private void TraceResponse(HttpStatusCode httpStatusCode, String content)
        {
            Tracer.Trace($"REST/O| {(Int32)httpStatusCode} {httpStatusCode} {content}");
        }

        internal static String GetResponseContent(Action<Stream> streamAction)
        {
            using (var viewResultStream = new MemoryStream())
            {
                streamAction(viewResultStream);
                var imageLength = viewResultStream.Length;
                var maxLength = 10000;
                var responseContent = Encoding.UTF8.GetString(viewResultStream.ToArray());
                // The cut is by characters, but the ellipsis test uses the byte count: 12000 bytes
                // of text gives its first 10000 characters plus "...".
                return $"Response {imageLength} bytes: {responseContent.Substring(0, Math.Min(maxLength, responseContent.Length))}{(imageLength > maxLength ? "..." : String.Empty)}";
            }
        }
    }
}
