namespace Zalbevan
{
    using System;
    using System.Net;
    using System.Threading.Tasks;
    using Nancy.Hosting.Self;


    public class RestApiManager
    {
        private readonly RestApiContext    _restApiContext;

        private NancyHost                  _nancyHost;

        public int RestApiPort { get; private set; }

        public RestApiManager(RestApiContext restApiContext)
        {
            this.       _restApiContext = restApiContext;
        }


        public void Start()
        {
            // Runs in the background, so Start returns before the host is listening and
            // RestApiPort may still hold its old value.
            Task.Factory.StartNew(() =>
                {
                    // Stops any running host first, so Start can be called again to restart.
                    this.Stop();

                    Tracer.Trace("Starting REST API");
                    try
                    {
                        var httpConfiguration = new HostConfiguration();
                        // Keeps the literal host names instead of rewriting localhost to a
                        // wildcard that would need a wider URL reservation.
                        httpConfiguration.RewriteLocalhost = false;
                        httpConfiguration.UnhandledExceptionCallback = ex => this.HandleException(ex);
                        httpConfiguration.UrlReservations.CreateAutomatically = true;
                        
                        // A fresh free port is chosen on each start; clients must read RestApiPort
                        // afterwards.
                        this.RestApiPort = NetworkHelpers.GetFreeTcpPort();

                        Tracer.Trace($"Starting REST API on port {this.RestApiPort}");

                        var startTime = DateTime.Now;

                        // Listens on the name, IPv4 and IPv6 loopback so each local address form
                        // reaches the API.
                        var uris = new[] { new Uri($"http://localhost:{this.RestApiPort}/"),
                                           new Uri($"http://127.0.0.1:{this.RestApiPort}/"),
                                           new Uri($"http://[::1]:{this.RestApiPort}/")
                                         };
                        this._nancyHost = new NancyHost(new RestApiBootstrapper(this._restApiContext), httpConfiguration, uris);
                        this._nancyHost.Start();

                        Tracer.Trace($"REST API started, took:{(DateTime.Now - startTime).TotalSeconds}s");
                    }
                    catch (System.Exception ex)
                    {
                        Tracer.Trace("Cannot start REST API:", ex);

                        // A port of 0 signals that the API is not running.
                        this.RestApiPort = 0;
                        this.Stop();
                    }
                });
        }


        public void Stop()
        {
            if (this._nancyHost != null)
            {
                Tracer.Trace("Stopping REST API");
                try
                {
                    this._nancyHost.Stop();
                    this._nancyHost.Dispose();
                    // Cleared only when stop and dispose succeed; if either throws, the reference
                    // is kept.
                    this._nancyHost = null;

                    Tracer.Trace("REST API stopped");
                }
                catch (System.Exception ex)
                {
                    Tracer.Trace("Cannot stop REST API", ex);
                }
            }
        }


        private void HandleException(Exception ex)
        {
            // Error 995 is logged by message only, without the full exception.
            if ((ex is HttpListenerException httpListenerException) && (httpListenerException.ErrorCode == 995))     // Operation aborted
            {
                Tracer.Error("Unhandled REST API exception: " + ex.Message);
                return;
            }

            Tracer.Error("Unhandled REST API exception", ex);
        }
    }
}
