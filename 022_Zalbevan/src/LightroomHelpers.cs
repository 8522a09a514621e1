/*
 * Builds file-system paths for the application's user settings, raw-processing settings, install
 * directory, resources and presets. On macOS the paths are fixed locations under the home
 * directory or /Applications. On other systems they come from the roaming application-data folder,
 * and the install directory is found through the registry. Only the install directory is cached,
 * and the resource and preset paths are built on top of it.
 */
using System.IO;

using Zalbevan;

using Microsoft.Win32;

namespace Zalbevan
{
    /// <summary>
    /// Useful Lightroom helper functions
    /// </summary>
    public static class LightroomHelpers
    {
        /// <summary>
        /// Caches the install directory after a successful lookup. An empty result is not reused,
        /// because the check below treats it as unset and repeats the lookup on the next call.
        /// </summary>
        private static string _applicationDirectory;

        /// <summary>
        /// Gets the current user application data directory, containing settings, profile etc.
        /// </summary>
        /// <returns></returns>
        public static string GetUserDirectory()
        {
            // On macOS, Personal resolves to the user's home directory, under which
            // Library/Application Support holds the settings.
            if (Helpers.IsMacintosh())
            {
                var homeDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                return Path.Combine(homeDirectory,
                                    "Library",
                                    "Application Support",
                                    "Adobe",
                                    "Lightroom");
            }
#pragma warning disable CS0162 //Unreachable code detected
            // On other systems the settings sit under the roaming application-data folder.
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Adobe", "Lightroom");
#pragma warning restore CS0162 //Unreachable code detected
        }

        /// <summary>
        /// Lightroom catalogs contain settings for each images or virtual copy, these are in the Camera Raw settings file
        /// </summary>
        /// <returns></returns>
        public static string GetCameraRawSettingsDirectory()
        {
            if (Helpers.IsMacintosh())
            {
                var homeDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                return Path.Combine(homeDirectory,
                                    "Library",
                                    "Application Support",
                                    "Adobe",
                                    "CameraRaw",
                                    "Settings");
            }
#pragma warning disable CS0162 //Unreachable code detected
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Adobe", "CameraRaw", "Settings");
#pragma warning restore CS0162 //Unreachable code detected
        }

        /// <summary>
        /// Gets the path of the .exe file of the Lightroom application (CC, CC Classic or Lightroom)
        /// </summary>
        /// <returns></returns>
        public static string GetApplicationDirectory()
        {
            if (Helpers.IsMacintosh())
            {
                return "/Applications/Adobe Lightroom Classic CC/Adobe Lightroom Classic CC.app";
            }
#pragma warning disable CS0162 //Unreachable code detected
            if (!string.IsNullOrEmpty(_applicationDirectory))
                return _applicationDirectory;

            Tracer.Trace("Reading LR application directory");

            // Reads the open command registered for the catalog file type, which names the
            // executable.
            var applicationFile = Win32Helpers.ReadRegistry64Value(RegistryHive.ClassesRoot,
                                                                   @"AdobeLightroom7.lrcat\shell\open\command", null) as string;

            if (string.IsNullOrEmpty(applicationFile))
            {
                Tracer.Warning("Cannot find registry key");
                // When the registry gives nothing, a default location under Program Files is
                // assumed instead.
                applicationFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Adobe", "Adobe Lightroom Classic CC", "Lightroom.exe");
            }
            else
            {
                // Strips quotes and the argument placeholder, so "C:\P\L.exe" "%1" becomes
                // C:\P\L.exe.
                applicationFile = applicationFile.Replace("\"", "").Replace("%1", "").Trim();
            }
            // Keeps the directory only if the executable exists; otherwise it stores "", which
            // makes the next call search again.
            _applicationDirectory = File.Exists(applicationFile) ? Path.GetDirectoryName(applicationFile) : "";

            Tracer.Trace($"Application directory: '{_applicationDirectory}'");

            return _applicationDirectory;
#pragma warning restore CS0162 //Unreachable code detected
        }

        /// <summary>
        /// Gets the Lightroom application resource directory
        /// </summary>
        /// <returns></returns>
        public static string GetResourcesDirectory()
        {
            // On macOS the resources live inside the app bundle under Contents/Resources;
            // elsewhere they sit in a Resources folder next to the executable. An empty install
            // directory leaves a relative "Resources" path.
            if (Helpers.IsMacintosh())
            {
                return Path.Combine(GetApplicationDirectory(),
                                    "Contents",
                                    "Resources");
            }
#pragma warning disable CS0162 //Unreachable code detected
            return Path.Combine(GetApplicationDirectory(), "Resources");
#pragma warning restore CS0162 //Unreachable code detected
        }

        /// <summary>
        /// Gets the Lightroom in-built presets directory
        /// </summary>
        /// <returns></returns>
        public static string GetPresetsDirectory() => Path.Combine(GetResourcesDirectory(), "Settings", "Adobe", "Presets");

        /// <summary>
        /// Gets the Lightroom in-built classic presets directory
        /// </summary>
        /// <returns></returns>
        public static string GetClassicPresetsDirectory() => Path.Combine(GetResourcesDirectory(), "Settings", "Classic");
    }
}
