// Stands in for Nancy's self-host (Nancy is not served as a package): the host settings RestApiManager sets.
namespace Nancy.Hosting.Self
{
    using System;

    /// <summary>
    /// Settings of a <see cref="NancyHost"/>.
    /// </summary>
    public class HostConfiguration
    {
        /// <summary>
        /// When true (the default), a localhost URI is listened on as the wildcard host '+' (every host name).
        /// </summary>
        public bool RewriteLocalhost { get; set; } = true;

        /// <summary>
        /// Gets the exceptions the host cannot give to a request (accepting a connection, writing a response).
        /// </summary>
        public Action<Exception> UnhandledExceptionCallback { get; set; }

        public UrlReservations UrlReservations { get; } = new UrlReservations();
    }

    /// <summary>
    /// URL reservation settings.
    /// </summary>
    public class UrlReservations
    {
        /// <summary>
        /// Kept for the callers. Under Mono an HttpListener needs no URL reservation, so nothing is created.
        /// </summary>
        public bool CreateAutomatically { get; set; }
    }
}
