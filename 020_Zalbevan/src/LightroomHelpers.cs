/*
 * Works out where the Lightroom user data, Camera Raw settings, application and resource folders
 * are on Mac and Windows, and defines three small event-data classes that each carry one or two
 * strings. The application folder comes from a product list on Mac and from a registry value on
 * Windows. The Windows answer is kept in a static field after the first call. The resource and
 * preset paths are built on top of that result, so they share its fallbacks.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// Event data holding one module name, set in the constructor and read-only afterward.
    /// </summary>
    public class LightroomModuleChangedEventArgs : EventArgs
    {
        public string ModuleName { get; }

        public LightroomModuleChangedEventArgs(string moduleName) => this.ModuleName = moduleName;
    }

    /// <summary>
    /// Event data holding one develop tool name, fixed at construction.
    /// </summary>
    public class LightroomDevelopToolChangedEventArgs : EventArgs
    {
        public string ToolName { get; }

        public LightroomDevelopToolChangedEventArgs(string toolName) => this.ToolName = toolName;
    }

    /// <summary>
    /// Event data pairing an event name with its parameter string; both are read-only once built.
    /// </summary>
    public class LightroomEventEventArgs : EventArgs
    {
        public string EventName { get; }

        public string EventParameter { get; }

        public LightroomEventEventArgs(string eventName, string eventParameter)
        {
            this.EventName = eventName;
            this.EventParameter = eventParameter;
        }
    }

    // Helper class

    public static class LightroomHelpers
    {
        // Helpers

        private static String _applicationDirectory = null;

        /// <summary>
        /// Per-user Lightroom folder: under the home folder's Library/Application Support on Mac,
        /// and under the roaming application data folder on Windows.
        /// </summary>
        public static String GetUserDirectory()
        {
            String userDirectory;
            if (Helpers.IsMacintosh() == true)
            {
                var homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                userDirectory = Path.Combine(homeDirectory, "Library", "Application Support", "Adobe", "Lightroom");
            }
            else
            {
                var appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                userDirectory = Path.Combine(appDataDirectory, "Adobe", "Lightroom");
            }
            return userDirectory;
        }

        /// <summary>
        /// Same platform split as GetUserDirectory, but it points at the shared Camera Raw settings
        /// folder rather than a Lightroom one.
        /// </summary>
        public static String GetCameraRawSettingsDirectory()
        {
            String settingsDirectory;
            if (Helpers.IsMacintosh() == true)
            {
                var homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                settingsDirectory = Path.Combine(homeDirectory, "Library", "Application Support", "Adobe", "CameraRaw", "CameraRaw Settings");
            }
            else
            {
                var appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                settingsDirectory = Path.Combine(appDataDirectory, "Adobe", "CameraRaw", "CameraRaw Settings");
            }
            return settingsDirectory;
        }

        /// <summary>
        /// Static, so it is shared by every caller; hasBeenRead makes sure it is loaded only on the
        /// first Mac lookup.
        /// </summary>
        private static AdobeProducts adobeProducts = new AdobeProducts();
        private static Boolean hasBeenRead = false;
        public static String GetApplicationDirectory()
        {
            if (Helpers.IsMacintosh() == true)
            {
                if (hasBeenRead == false)
                {
                    adobeProducts.Read();
                    hasBeenRead = true;
                }

                // A missing product or a null installation path flows through the null-conditional
                // operators to the "." fallback below.
                var adobeProduct = adobeProducts.GetProduct("Adobe Lightroom CC");
                var adobeLightroomDirectory = adobeProduct?.InstallationDirectory;

                // Get substring before "/Contents/"
                var result = adobeLightroomDirectory?.IndexOf("/Contents/");
                // A null or non-positive index fails the comparison and gives "."; for
                // "/Applications/L.app/Contents/MacOS" the index is 19, which gives
                // "/Applications/L.app".
                return result > 0 ? adobeLightroomDirectory.Substring(0, (int)result) : ".";
            }
            // Only the Windows result is cached, and an empty result counts as not cached, so the
            // lookup runs again on the next call until a file is found.
            if (String.IsNullOrEmpty(_applicationDirectory) == true)
            {
                // Workaround to determine where "Lightroom.exe" is installed

                // Find it in the start menu
                var programStartMenuEntry = (Win32Helpers.ReadRegistry64Value(Microsoft.Win32.RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Advanced.", null) as String);
                Tracer.Trace("programStartMenuEntry: " + programStartMenuEntry);
                if (String.IsNullOrEmpty(programStartMenuEntry) == true)
                {
                    Tracer.Warning("Is Lightroom installed? Nothing found in registry?");
                    // Falls back to the usual all-users Start menu shortcut location when the
                    // registry gives nothing.
                    programStartMenuEntry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "Adobe Lightroom", "Adobe Lightroom.lnk");
                }
                else
                {
                    // Expands the "%ProgramData%" token to its real folder and strips a trailing
                    // ",0" before checking the path.
                    programStartMenuEntry = Environment.ExpandEnvironmentVariables(programStartMenuEntry).Replace(",0", "").Trim();
                }
                // The folder that holds the found file becomes the application directory; if no
                // file exists, the empty string is stored.
                _applicationDirectory = File.Exists(programStartMenuEntry) ? Path.GetDirectoryName(programStartMenuEntry) : "";
            }
            Tracer.Trace($"{_applicationDirectory}");
            return _applicationDirectory;
        }

        /// <summary>
        /// Mac paths point inside the application bundle. If the lookup failed, the result degrades
        /// to "./Contents/Resources" on Mac or to the relative "Resources" on Windows, because
        /// Path.Combine drops the empty first part.
        /// </summary>
        public static String GetResourcesDirectory()
        {
            if (Helpers.IsMacintosh() == true)
            {
                return Path.Combine(GetApplicationDirectory(), "Contents", "Resources");
            }
            return Path.Combine(GetApplicationDirectory(), "Resources");
        }

        public static String GetPresetsDirectory()
        {
            return Path.Combine(GetResourcesDirectory(), "Settings", "en", "Adobe XMP Presets 2.0");
        }

        public static String GetClassicPresetsDirectory()
        {
            return Path.Combine(GetResourcesDirectory(), "Settings", "Develop Presets");
        }
    }
}
