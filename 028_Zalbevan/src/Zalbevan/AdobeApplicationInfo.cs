using System;
using System.IO;

namespace Zalbevan
{
    /// <summary>
    /// One installed version of an Adobe application, as AdobeClientApplication2.FindVersion finds it:
    /// its year, its registry version and its installation folder, below which lies the folder of
    /// the application's control-surface plug-ins.
    /// </summary>
    public class AdobeApplicationInfo
    {
        public String Year { get; }

        public String RegistryVersion { get; }

        public String ApplicationDirectory { get; }

        /// <summary>
        /// "Plug-Ins/ControlSurface" in the installation folder.
        /// </summary>
        public String PluginDirectory => Path.Combine(this.ApplicationDirectory, "Plug-Ins", "ControlSurface");

        public AdobeApplicationInfo(String year, String registryVersion, String applicationDirectory)
        {
            this.Year = year;
            this.RegistryVersion = registryVersion;
            this.ApplicationDirectory = applicationDirectory;
        }
    }
}
