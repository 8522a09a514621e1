namespace Zalbevan.IxnoMex
{
    using System;

    /// <summary>
    /// Runs the helper's own program as a child process, for a job that must run apart from the
    /// helper's process.
    /// </summary>
    internal static class ServiceTool
    {
        /// <summary>
        /// Runs IxnoMex.exe with the arguments (through "mono" under Mono elsewhere than Windows) and
        /// waits for it. False when it cannot be started or exits with a nonzero code.
        /// </summary>
        public static Boolean TryRunServiceTool(String arguments)
        {
            var filePath = typeof(ServiceTool).Assembly.Location;
            Tracer.Trace($"Running '{filePath}' {arguments}");
            if (!Helpers.IsWindows() && (Type.GetType("Mono.Runtime") != null))
            {
                return Helpers.StartProcess("mono", $"\"{filePath}\" {arguments}", true);
            }

            return Helpers.StartProcess(filePath, arguments, true);
        }
    }
}
