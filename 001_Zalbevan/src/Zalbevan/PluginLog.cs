namespace Zalbevan
{
    using System;

    /// <summary>
    /// Plug-in log settings.
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// Returns true when messages of the given level are traced: all levels from Info up, and Verbose when Tracer.IsVerboseEnabled().
        /// </summary>
        public static Boolean IsTraceable(PluginTraceLevel level)
            => level >= (Tracer.IsVerboseEnabled() ? PluginTraceLevel.Verbose : PluginTraceLevel.Info);
    }
}
