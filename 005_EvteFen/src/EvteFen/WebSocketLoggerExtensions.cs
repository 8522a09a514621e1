namespace EvteFen
{
    using WebSocketSharp;

    public static class WebSocketLoggerExtensions
    {
        /// <summary>
        /// Sends every line of a websocket-sharp log, down to its trace level, to the service's verbose trace.
        /// </summary>
        public static void EnableTraces(this Logger logger)
        {
            logger.Output = (data, file) => Tracer.Verbose($"WebSocket: {data.Message}");
            logger.Level = LogLevel.Trace;
        }
    }
}
