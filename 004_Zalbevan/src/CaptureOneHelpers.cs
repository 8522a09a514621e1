/*
 * Finds the installed Capture One version and the folders it uses, with separate macOS and Windows
 * branches. GetAppVersion picks the highest integer version, from app bundle folder names on macOS
 * or registry subkeys on Windows. That version then feeds GetProgramDirectory and
 * GetSettingsDirectory. On Windows, the settings folder is found by matching the executable's
 * product version against folder names under LocalApplicationData.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// Contains helper methods used to locate Capture One installation and user data.
    /// </summary>
    public static class CaptureOneHelpers
    {
        /// <summary>
        /// Returns the major Capture One application version.
        /// </summary>
        public static Int32 GetAppVersion()
        {
            // Stays 0 when no numeric version is found or an error occurs before one is read.
            var appVersion = 0;
            try {
                if (Helpers.IsMacintosh()) {
                    const String c1FolderPattern = "Capture One ";
                    var programFilesDirectory = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                    foreach (var dir in programFilesDirectory.EnumerateDirectories(c1FolderPattern + "*")) {
                        // Cutting at pattern length minus one keeps the leading space, e.g.
                        // "Capture One 12.app" becomes " 12.app"; TryParse's default style accepts
                        // leading whitespace, so " 12" parses to 12.
                        var versStr = dir.Name.Substring(c1FolderPattern.Length - 1);
                        // A matching folder without ".app" makes LastIndexOf return -1 and Remove
                        // throw, which ends the scan in the catch below.
                        if (!Int32.TryParse(versStr.Remove(versStr.LastIndexOf(".app", StringComparison.InvariantCulture)), out var vers)) {
                            continue;
                        }
                        // Keeps the running maximum, so folders 11 and 12 give 12 whatever the
                        // enumeration order.
                        appVersion = vers > appVersion ? vers : appVersion;
                    }
                }
                else {
                    var subKeys = Win32Helpers.GetRegistry64SubKeyNames(RegistryHive.LocalMachine, @"SOFTWARE\Phase One\Capture One");
                    foreach (var subKey in subKeys) {
                        // Non-numeric subkey names are skipped rather than ending the scan.
                        if (!Int32.TryParse(subKey, out var vers)) {
                            continue;
                        }
                        appVersion = vers > appVersion ? vers : appVersion;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown; the caller gets the largest version found
                // before the failure, possibly 0.
                Tracer.Warning("Error on getting C1 application version", ex);
            }
            Tracer.Trace($"CaptureOne version is {appVersion}");
            return appVersion;
        }

        /// <summary>
        /// Main directory for Capture One user's profile data (custom commands, keyboard shortcuts).
        /// </summary>
        public static String GetUserDirectory()
        {
            if (Helpers.IsMacintosh()) {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                            "Library", "Application Support", "Capture One");
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptureOne");
        }

        public static String GetKeyboardShortcutsDirectory()
        {
            if (Helpers.IsMacintosh()) {
                return Path.Combine(GetUserDirectory(), "KeyboardShortcuts");
            }

            // The same role is served by a differently named folder on each platform.
            return Path.Combine(GetUserDirectory(), "CustomCommands");
        }

        public static String GetSettingsDirectory(Int32 appVersion)
        {
            if (Helpers.IsMacintosh()) {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library", "Preferences");
            }
            else {
                var appPath = Path.Combine(GetProgramDirectory(appVersion), "CaptureOne.exe");
                // The full product version string, not the major version, is what the settings
                // folder is named after.
                var appVerStr = System.Diagnostics.FileVersionInfo.GetVersionInfo(appPath).ProductVersion;
                var settingsDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Phase_One"));
                // Searches exactly two levels below Phase_One and returns the first folder whose
                // name equals the product version.
                foreach (var subDir1 in settingsDir.GetDirectories()) {
                    foreach(var subDir2 in subDir1.GetDirectories()) {
                        if (subDir2.Name.Equals(appVerStr)) {
                            return subDir2.FullName;
                        }
                    }
                }
                // Reached when no folder matches.
                throw new DirectoryNotFoundException();
            }
        }

        public static String GetProgramDirectory(Int32 appVersion)
        {
            if (Helpers.IsMacintosh()) {
                // Built from the version number alone; the path is not checked for existence.
                return $"/Applications/Capture One {appVersion}.app";
            }
            else {
                // The "as" cast yields null if the value is missing or not a string.
                return Win32Helpers.ReadRegistry64Value(RegistryHive.LocalMachine,
                                                        $@"SOFTWARE\Phase One\Capture One\{appVersion}",
                                                        "ApplicationPath") as String;
            }
        }

    }

}
