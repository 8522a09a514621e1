namespace Zalbevan.IxnoMex
{
    using System;
    using System.IO;

    /// <summary>
    /// The result of the helper's last install or uninstall, written as a JSON file in the data
    /// directory's SystemCore folder before the service is started again.
    /// </summary>
    internal class PluginInstallationResult
    {
        public const String FileName = "PluginInstallationResult.json";

        public String PluginName { get; set; }

        public String Operation { get; set; }

        /// <summary>
        /// 0 on success.
        /// </summary>
        public Int32 ErrorCode { get; set; }

        public static String GetFilePath() => Path.Combine(Helpers.GetZalbevanDataDirectory(), "SystemCore", FileName);

        public static void Write(String pluginName, PluginInstallationOperation operation, Int32 errorCode)
        {
            try
            {
                var filePath = GetFilePath();
                IoHelpers.EnsureFileDirectoryExists(filePath);
                JsonHelpers.SerializeAnyObjectToFile(new PluginInstallationResult { PluginName = pluginName, Operation = operation.ToString(), ErrorCode = errorCode }, filePath);
                Tracer.Trace($"Plugin '{pluginName}' {operation} result {errorCode} written");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Cannot write plugin installation result");
            }
        }
    }
}
