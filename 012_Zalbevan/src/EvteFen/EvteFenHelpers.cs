/*
 * Chooses a remote server TCP port: the caller's fixed port when a development setting is enabled,
 * otherwise a free port from NetworkHelpers, tracing which mode was used.
 */
namespace EvteFen
{
    using System;

    public static class EvteFenHelpers
    {
        public static Int32 GetFixedOrFreeTcpPort(Int32 fixedPort)
        {
            // The setting defaults to false, so a free port is chosen unless it is turned on.
            Boolean fixedPortForDevelopmentEnabled = ZalbevanSettings.Instance.Get("FixedPortForDevelopmentEnabled", false, "Use a fixed remote server port during Zalbevan development");
            Tracer.Trace("Zalbevan " + (fixedPortForDevelopmentEnabled ? "Development" : "Release") + " remote port selection being used.");
            var port = fixedPortForDevelopmentEnabled ? fixedPort : NetworkHelpers.GetFreeTcpPort();

            if (port == 0)
            {
                Tracer.Warning("Could not find a valid TCP port, using fixed default port instead.");
            }

            return port;
        }
    }
}
