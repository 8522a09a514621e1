/*
 * Resolves Lightroom-related folders for macOS and Windows, choosing the layout through
 * Helpers.IsMacintosh. The user and Camera Raw settings folders come from the home folder or the
 * roaming application data folder. The application folder is a fixed bundle path on macOS and is
 * read from the registry on Windows, and the Resources, Presets and Classic folders are built on
 * top of it.
 */
using System;
using System.IO;

using Microsoft.Win32;

namespace Zalbevan
{
    /// <summary>
    /// Provides helper methods for working with Lightroom.
    /// </summary>
    public static class LightroomHelpers
    {
        /// <summary>
        /// Gets the Lightroom application data directory.
        /// </summary>
        /// <returns>A string containing the path to the Lightroom application data directory.</returns>
        public static String GetUserDirectory()
        {
            if (Helpers.IsMacintosh())
            {
                // macOS
                // ~/Library/Application Support/Adobe/Lightroom

                var home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return Path.Combine(home, "Library", "Application Support", "Adobe", "Lightroom");
            }
            else
            {
                // On Windows this is the roaming application data folder followed by
                // Adobe\Lightroom.
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "Adobe", "Lightroom");
            }
        }

        /// <summary>
        /// Gets the Lightroom CameraRaw settings directory on the user account.
        /// </summary>
        /// <returns>A string containing the path to the camera raw settings subdirectory.</returns>
        public static String GetCameraRawSettingsDirectory()
        {
            if (Helpers.IsMacintosh())
            {
                // macOS
                // ~/Library/Application Support/Adobe/CameraRaw/Settings
                
                var home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return Path.Combine(home, "Library", "Application Support", "Adobe", "CameraRaw", "Settings");
            }
            else
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "Adobe", "CameraRaw", "Settings");
            }
        }

        /// <summary>
        /// Windows-only cache of the resolved folder; an empty result does not count as cached, so
        /// a failed lookup is repeated on every call.
        /// </summary>
        private static String _applicationDirectory;

        public static String GetApplicationDirectory()
        {
            if (Helpers.IsMacintosh())
            {
                // macOS

                return "/Applications/Adobe Lightroom Classic CC/Adobe Lightroom Classic CC.app";
            }
            else
            {
                // Windows

                if (!String.IsNullOrEmpty(_applicationDirectory))
                {
                    return _applicationDirectory;
                }

                Tracer.Trace("Reading LR application directory");

                // A null value name reads the key's default value, which holds the open command
                // for catalog files.
                var value = Win32Helpers.ReadRegistry64Value(RegistryHive.ClassesRoot, @"AdobeLightroom7.lrcat\shell\open\command", null) as String;
                if (String.IsNullOrEmpty(value))
                {
                    Tracer.Warning("Cannot find registry key");
                    // When the key is missing or empty, the default Program Files install path is
                    // assumed.
                    value = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Adobe", "Adobe Lightroom Classic CC", "Lightroom.exe");
                }
                else
                {
                    // Remove " and %1 that points to the .lrcat file
                    value = value.Replace("\"", "").Replace("%1", "").Trim();
                }

                // The folder is kept only if the executable exists. For example, the command
                // "X\Lightroom.exe" "%1" becomes X\Lightroom.exe after its quotes and %1 are
                // stripped and it is trimmed, and its parent X is cached; otherwise the result is
                // an empty string.
                _applicationDirectory = File.Exists(value) ? Path.GetDirectoryName(value) : "";

                Tracer.Trace($"Application directory: '{_applicationDirectory}'");

                return _applicationDirectory;
            }
        }

        /// <summary>
        /// Builds on GetApplicationDirectory; when that returns an empty string on Windows,
        /// Path.Combine yields the relative path "Resources".
        /// </summary>
        public static String GetResourcesDirectory()
        {
            if (Helpers.IsMacintosh())
            {
                // macOS

                return Path.Combine(GetApplicationDirectory(), "Contents", "Resources");
            }
            else
            {
                // Windows

                return Path.Combine(GetApplicationDirectory(), "Resources");
            }
        }

        /// <summary>
        /// Both preset folders are fixed subpaths of the resources folder, so they share its
        /// empty-folder case.
        /// </summary>
        public static String GetPresetsDirectory()
        {
            return Path.Combine(GetResourcesDirectory(), "Settings", "Adobe", "Presets");
        }

        public static String GetClassicPresetsDirectory()
        {
            return Path.Combine(GetResourcesDirectory(), "Settings", "Classic");
        }
    }
}
