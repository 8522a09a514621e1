// Stands in for Nancy's self-host (Nancy is not served as a package): serves the modules on System.Net.HttpListener.
namespace Nancy.Hosting.Self
{
    using System;
    using System.IO;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using Nancy.Bootstrapper;

    /// <summary>
    /// Listens on the given base URIs (their paths taken as the root) and answers each request on the thread
    /// pool through the bootstrapper's modules and pipelines.
    /// </summary>
    public class NancyHost : IDisposable
    {
        private readonly Engine engine;
        private readonly HostConfiguration configuration;
        private readonly Uri[] baseUris;
        private HttpListener listener;

        /// <summary>
        /// Sets up the bootstrapper: its container, its pipelines, and the routes of every module found.
        /// </summary>
        public NancyHost(DefaultNancyBootstrapper bootstrapper, HostConfiguration configuration, params Uri[] baseUris)
        {
            this.configuration = configuration ?? new HostConfiguration();
            this.baseUris = baseUris;
            this.engine = bootstrapper.Initialise();
        }

        /// <summary>
        /// Starts listening; throws when a URI cannot be listened on.
        /// </summary>
        public void Start()
        {
            var listener = new HttpListener();
            foreach (var uri in this.baseUris)
            {
                listener.Prefixes.Add(this.GetPrefix(uri));
            }

            listener.Start();
            this.listener = listener;

            var thread = new Thread(() => this.Listen(listener)) { IsBackground = true, Name = "NancyHost" };
            thread.Start();
        }

        /// <summary>
        /// Stops listening; requests being answered are finished.
        /// </summary>
        public void Stop()
        {
            var listener = this.listener;
            this.listener = null;
            if (listener != null)
            {
                listener.Stop();
                listener.Close();
            }
        }

        public void Dispose()
        {
            this.Stop();
        }

        private string GetPrefix(Uri uri)
        {
            var host = (this.configuration.RewriteLocalhost && uri.IsLoopback && uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) ? "+" : uri.Host;
            var path = uri.AbsolutePath.EndsWith("/") ? uri.AbsolutePath : uri.AbsolutePath + "/";
            return $"{uri.Scheme}://{host}:{uri.Port}{path}";
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = listener.GetContext();
                }
                catch (Exception ex)
                {
                    if (this.listener != listener)
                    {
                        return;
                    }

                    this.ReportUnhandled(ex);
                    continue;
                }

                Task.Run(() => this.Answer(listenerContext));
            }
        }

        private void Answer(HttpListenerContext listenerContext)
        {
            try
            {
                var listenerRequest = listenerContext.Request;
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    listenerRequest.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }

                var context = new NancyContext(new Request(listenerRequest.HttpMethod, listenerRequest.Url, this.GetRelativeRawUrl(listenerRequest), body));
                this.engine.HandleRequest(context);
                this.Write(context.Response, listenerContext.Response);
            }
            catch (ObjectDisposedException)
            {
                // The listener has answered and closed this response itself (Mono's HttpListener does so with
                // 411 for a POST or PUT without a Content-Length), or it was stopped.
            }
            catch (Exception ex)
            {
                this.ReportUnhandled(ex);
                try
                {
                    listenerContext.Response.Abort();
                }
                catch (Exception)
                {
                    // The connection is gone already.
                }
            }
        }

        /// <summary>
        /// The raw URL with the path of the base URI it came in on taken off, so routes start at '/'.
        /// </summary>
        private string GetRelativeRawUrl(HttpListenerRequest listenerRequest)
        {
            var rawUrl = listenerRequest.RawUrl.StartsWith("/") ? listenerRequest.RawUrl : new Uri(listenerRequest.RawUrl).PathAndQuery;
            foreach (var uri in this.baseUris)
            {
                var basePath = uri.AbsolutePath.TrimEnd('/');
                if ((basePath.Length > 0) && rawUrl.StartsWith(basePath + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return rawUrl.Substring(basePath.Length);
                }
            }

            return rawUrl;
        }

        private void Write(Response response, HttpListenerResponse output)
        {
            output.StatusCode = (int)response.StatusCode;
            if (!string.IsNullOrEmpty(response.ReasonPhrase))
            {
                // A reason phrase is one line of text.
                output.StatusDescription = response.ReasonPhrase.Replace('\r', ' ').Replace('\n', ' ');
            }

            output.ContentType = response.ContentType;
            using (var buffer = new MemoryStream())
            {
                response.Contents?.Invoke(buffer);
                output.ContentLength64 = buffer.Length;
                buffer.Position = 0;
                buffer.CopyTo(output.OutputStream);
            }

            output.Close();
        }

        private void ReportUnhandled(Exception ex)
        {
            this.configuration.UnhandledExceptionCallback?.Invoke(ex);
        }
    }
}
