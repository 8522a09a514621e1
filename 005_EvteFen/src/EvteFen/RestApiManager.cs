/*
 * Runs a Nancy self-hosted REST server on loopback addresses, serving a RestApiBootstrapper built
 * from the given context. Start hands the work to a long-running background task and returns at
 * once, so RestApiPort may not be set yet. The task stops any earlier host, picks the port, and
 * tries three loopback URIs before falling back to localhost alone. Stop disposes the host, and a
 * failed start also resets the port to zero.
 */
using System;
using System.Threading.Tasks;
using Nancy.Hosting.Self;
using EvteFen.Devices.Zalbevan1Devices;

namespace EvteFen
{
    public class RestApiManager
    {
        private RestApiContext _restApiContext;
        private NancyHost _nancyHost;
        /// <summary>
        /// Zero means no host is running. The value is kept between starts, so a restart asks for
        /// the same port again.
        /// </summary>
        public int RestApiPort { get; private set; }

        public RestApiManager()
        {
        }

        public void Start(RestApiContext restApiContext)
        {
            _restApiContext = restApiContext;
            Task.Factory.StartNew(HostStart, TaskCreationOptions.LongRunning);
        }

        public void Stop()
        {
            if (_nancyHost is not null)
            {
                Tracer.Trace("Stopping REST API host");
                try
                {
                    _nancyHost.Stop();
                    _nancyHost.Dispose();
                    // The field is cleared only after Stop and Dispose succeed. If either throws,
                    // the old reference stays in place.
                    _nancyHost = null;
                    Tracer.Trace("REST API host stopped");
                }
                catch (Exception ex)
                {
                    Tracer.Trace("Error while stopping the Rest API host", ex);
                }
            }
        }

        private void HandleException(Exception ex)
        {
            if (ex is System.Net.HttpListenerException listenerException)
            {
                // Listener errors with this code are dropped without logging. Every other
                // exception raised inside Nancy is logged as an error.
                if (listenerException.ErrorCode == 1229)
                {
                    return;
                }
            }

            Tracer.Error("Nancy unhandled exception", ex);
        }

        private void HostStart()
        {
            // Stopping first means calling Start again replaces a running host instead of leaving
            // two.
            Stop();

            Tracer.Trace("REST API host starting");

            try
            {
                var config = new HostConfiguration
                {
                    UnhandledExceptionCallback = ex =>
                    {
                        HandleException(ex);
                    },
                };

                if (RestApiPort == 0)
                {
                    RestApiPort = 80;
                }

                // The port this returns is the one used in every URI and log message below.
                RestApiPort = EvteFenHelpers.GetFixedOrFreeTcpPort(RestApiPort);
                config.UrlReservations.CreateAutomatically = true;
                // Keeps the host names in the URIs exactly as written.
                config.RewriteLocalhost = false;

                Tracer.Trace($"Preparing the REST API host at port {RestApiPort}");
                var startTime = DateTime.Now;

                try
                {
                    _nancyHost = new NancyHost(new RestApiBootstrapper(_restApiContext), config,
                        new Uri($"http://localhost:{RestApiPort}/"),
                        new Uri($"http://127.0.0.1:{RestApiPort}/"),
                        new Uri($"http://[::1]:{RestApiPort}/")
                        );
                    _nancyHost.Start();
                }
                // fallback to simpler version
                catch (Exception ex)
                {
                    Tracer.Trace($"Failed to prepare the REST API host, fallback to simpler version", ex);
                    // Disposes any host object the failed attempt created before it is replaced by
                    // one bound to localhost only.
                    _nancyHost?.Dispose();
                    _nancyHost = new NancyHost(new RestApiBootstrapper(_restApiContext), config,
                        new Uri($"http://localhost:{RestApiPort}/")
                        );
                    _nancyHost.Start();
                }

                Tracer.Trace($"REST API host started in {(DateTime.Now - startTime).TotalSeconds} seconds");
            }
            catch (Exception ex)
            {
                Tracer.Trace("Rest API host failed to start", ex);
                // A failed start, including a failed fallback, leaves the port at zero, so the
                // next start tries port 80 again.
                RestApiPort = 0;
                Stop();
            }
        }
    }
}
