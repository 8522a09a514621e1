/*
 * Helpers for the web socket services that pick a listening port and decide whether service
 * logging is on.
 */
using System;
using System.IO;

namespace EvteFen
{
    public static class WebSocketMultiServerHelpers
    {
        public static Int32 GetFixedOrFreeTcpPort(Int32 fixedPort)
        {
            var debugFixPorts = ZalbevanSettings.Instance.Get("ConfigurationWebService", false, "DebugFixPorts");
            Tracer.Trace($"WebSocketMultiServerHelpers.GetFixedOrFreeTcpPort: debugFixPorts { debugFixPorts }");
            // With the DebugFixPorts setting true, the caller's fixed port is used; otherwise
            // NetworkHelpers picks a free one. A result of 0 only triggers a warning and is still
            // returned.
            var port = debugFixPorts ? fixedPort : NetworkHelpers.GetFreeTcpPort();
            if (port == 0)
            {
                Tracer.Warning($"WebSocketMultiServerHelpers.GetFixedOrFreeTcpPort: debug ports were not found, choosing random ports");
            }
            return port;
        }

        public static Boolean IsLoggingEnabled()
        {
            var isLoggingEnabled = File.Exists(Path.Combine(Helpers.GetZalbevanDataDirectory(), "service_logging_enabled"));
            // Logging counts as on if the marker file exists, the log file is enabled, or verbose
            // tracing is on.
            if (isLoggingEnabled || Tracer.IsLogFileEnabled())
            {
                return true;
            }
            return Tracer.IsVerboseEnabled();
        }
    }
}
