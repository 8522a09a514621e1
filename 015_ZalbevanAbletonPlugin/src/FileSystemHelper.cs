/*
 * Gives the plugin's folder under the per-user local application data path; the path is computed
 * once and the folder is not created here.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.IO;

    public static class FileSystemHelper
    {
        public static readonly String AbletonPluginDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "ZalbevanPlugins", "AbletonPlugin");
    }
}
