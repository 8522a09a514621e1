/*
 * Locates installed Adobe application versions and records where each lives. On Windows, a version
 * is found through its PluginInstallPath registry value, trimmed up a given number of folders. On
 * macOS, it is found at a fixed bundle path built from the name and year. Either way, a marker
 * file, or the directory itself, must exist. Subclasses call FindVersion once per candidate
 * version. Each hit is appended to the version list and replaces LatestVersion,
 * ApplicationDirectory and PluginDirectory, so the last successful call wins. A miss changes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalbevan
{
    public abstract class AdobeClientApplication2 : ClientApplication
    {
        /// <summary>
        /// Versions in the order FindVersion found them; AllVersions hands out an array copy, so
        /// callers cannot change this list.
        /// </summary>
        private readonly List<AdobeApplicationInfo> _allVersions = new List<AdobeApplicationInfo>();

        public string ApplicationDirectory { get; private set; } = "";
        public string PluginDirectory { get; private set; } = "";

        public Boolean IsInstalled { get; private set; }

        public AdobeApplicationInfo LatestVersion { get; private set; }

        public AdobeApplicationInfo[] AllVersions
        {
            get { return _allVersions.ToArray(); }
        }

        /// <summary>
        /// Chooses the platform probe at run time. On Windows, registryVersion names the key and
        /// pluginInstallPathLevel says how many folders to strip. On macOS, only applicationName,
        /// year and fileToFindOnMac shape the lookup.
        /// </summary>
        protected void FindVersion(String applicationName, String year, String registryVersion, int pluginInstallPathLevel, String fileToFindOnWindows, String fileToFindOnMac)
        {
            Tracer.Trace($"Finding '{applicationName}' year '{year}' version '{registryVersion}' level '{pluginInstallPathLevel}' file '{fileToFindOnWindows}' or '{fileToFindOnMac}'");

            var applicationDirectory = Helpers.IsMacintosh()
                ? this.FindMacVersion(applicationName, year, registryVersion, fileToFindOnMac)
                : this.FindWindowsVersion(applicationName, year, registryVersion, pluginInstallPathLevel, fileToFindOnWindows);

            // A miss returns before touching any state, so an earlier hit stays as LatestVersion
            // and IsInstalled stays as it was.
            if (applicationDirectory == null)
            {
                Tracer.Trace("Not found");
                return;
            }

            Tracer.Trace($"Found at '{applicationDirectory}'");

            // Overwritten on each hit. With probes for 2018 then 2019 and both installed,
            // LatestVersion ends as 2019, while AllVersions holds both.
            this.LatestVersion = new AdobeApplicationInfo(year, registryVersion, applicationDirectory);

            _allVersions.Add(this.LatestVersion);

            this.IsInstalled = true;

            // Copied from LatestVersion, so these always describe the most recent successful
            // probe.
            this.ApplicationDirectory = this.LatestVersion.ApplicationDirectory;
            this.PluginDirectory = this.LatestVersion.PluginDirectory;
        }

        private String FindWindowsVersion(String applicationName, String year, String registryVersion, int pluginInstallPathLevel, String fileToFind)
        {
            // The value is read from the 64-bit view of HKLM. Anything that is not a non-empty
            // string counts as not installed.
            var applicationDirectory = Win32Helpers.ReadRegistry64Value(Microsoft.Win32.RegistryHive.LocalMachine, $"Software\\Adobe\\{applicationName}\\{registryVersion}", "PluginInstallPath") as String;
            if (String.IsNullOrEmpty(applicationDirectory))
            {
                Tracer.Trace($"Cannot find registry key");
                return null;
            }

            // Walks up from the plugin path. For example, "C:\A\B\Plug-ins\Common" with level 2
            // becomes "C:\A\B\Plug-ins" and then "C:\A\B".
            for (var i = 0; i < pluginInstallPathLevel; i++)
            {
                applicationDirectory = Path.GetDirectoryName(applicationDirectory);
            }

            if (!FileExists(applicationDirectory, fileToFind))
            {
                return null;
            }

            return applicationDirectory;
        }

        private String FindMacVersion(String applicationName, String year, String registryVersion, String fileToFind)
        {
            // For "Premiere Pro" and "2019", this gives "/Applications/Adobe Premiere Pro CC
            // 2019/Adobe Premiere Pro CC 2019.app/Contents".
            var applicationDirectory = $"/Applications/Adobe {applicationName} CC {year}/Adobe {applicationName} CC {year}.app/Contents";

            if (!FileExists(applicationDirectory, fileToFind))
            {
                return null;
            }

            return applicationDirectory;
        }

        private Boolean FileExists(String applicationDirectory, String fileToFind)
        {
            // An empty or null fileToFind means only the directory must exist; otherwise the named
            // file must exist inside it.
            if (String.IsNullOrEmpty(fileToFind))
            {
                if (!Directory.Exists(applicationDirectory))
                {
                    Tracer.Trace($"Cannot find directory");
                    return false;
                }
            }
            else if (!File.Exists(Path.Combine(applicationDirectory, fileToFind)))
            {
                Tracer.Trace("Cannot find file");
                return false;
            }

            return true;
        }
    }
}
