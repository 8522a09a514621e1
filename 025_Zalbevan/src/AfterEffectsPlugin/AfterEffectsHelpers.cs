/*
 * Locates an installed After Effects and its files on Windows and macOS. On Windows the version
 * comes from registry subkey names, the install path from a registry value, and the year from that
 * path. On macOS, /Applications is scanned for the highest year, and the directory and version are
 * derived from it. Each lookup with AfterEffectsVersion.None caches its answer in a static field
 * and reuses it while that field is non-empty; lookups for a named version neither read nor write
 * the cache. Plugins, settings, preferences and user directories are built on these lookups, and a
 * small plist reader serves the macOS version lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// Specifies the version of After Effects.
    /// </summary>
    internal class RegistryVersionAttribute : Attribute
    {
        /// <summary>
        /// Registry key name for the enum value this attribute decorates, read by
        /// GetRegistryVersion.
        /// </summary>
        public String Version { get; }

        public RegistryVersionAttribute(String version)
        {
            Version = version;
        }
    }

    internal static class RegistryVersionExtensions
    {
        /// <summary>
        /// Returns the Version of the value's RegistryVersionAttribute, or the enum value's own
        /// name when no attribute version is found.
        /// </summary>
        public static String GetRegistryVersion(this Enum enumValue) => enumValue.GetCustomAttribute<RegistryVersionAttribute>()?.Version ?? enumValue.ToString();
    }

    public static class AfterEffectsHelpers
    {
        /// <summary>
        /// Finds application root directory. On macOS returns Contents directory.
        /// </summary>
        /// <returns>Application root directory</returns>
        public static String GetApplicationRootDirectory(AfterEffectsVersion afterEffectsVersion = AfterEffectsVersion.None)
        {
            // Windows: C:\Program Files\<product>\Support Files 
            // macOS: /Applications/<product>/Adobe <product>.app/Contents/<version>/MacOS
            if (Helpers.IsWindows())
            {
                // On Windows the application directory is already the root.
                return GetApplicationDirectory(afterEffectsVersion);
            }
            else
            {
                // On macOS the application directory ends in ".app/Contents", so two parent steps
                // give the product folder, e.g. "/Applications/Adobe After Effects CC 2019".
                return Path.GetDirectoryName(Path.GetDirectoryName(GetApplicationDirectory(afterEffectsVersion)));
            }
        }

        /// <summary>
        /// Finds application directory.
        /// </summary>
        /// <returns>Application directory</returns>
        private static String _applicationDirectory;

        /// <summary>
        /// Resolves the install directory for the given version, or for the latest installed one
        /// when None is passed; each failure is logged and returns an empty string rather than
        /// throwing.
        /// </summary>
        public static String GetApplicationDirectory(AfterEffectsVersion afterEffectsVersion = AfterEffectsVersion.None)
        {
            // We've already found application directory
            if (!String.IsNullOrEmpty(_applicationDirectory) && (afterEffectsVersion == AfterEffectsVersion.None))
            {
                return _applicationDirectory;
            }

            Tracer.Trace($"Reading AE application directory for '{afterEffectsVersion}'");

            var result = "";
            // Windows: C:\Program Files\<product>\Support Files
            // macOS: /Applications/<product>/Adobe <product>.app/Contents/<version>/MacOS
            if (Helpers.IsWindows())
            {
                try
                {
                    // With a named version this is its registry key name; with None it is the
                    // highest subkey under SOFTWARE\Adobe\After Effects.
                    var version = GetApplicationVersion(afterEffectsVersion);

                    var key = Win32Helpers.ReadRegistry64Value(RegistryHive.LocalMachine, $@"Software\Adobe\After Effects\{version}", "PluginInstallPath") as String;
                    // A missing or non-string PluginInstallPath value ends the lookup with an
                    // empty result, which is not cached.
                    if (String.IsNullOrEmpty(key))
                    {
                        Tracer.Warning("Cannot find registry key");
                        return "";
                    }

                    // The directory is taken two levels above the PluginInstallPath value,
                    // dropping its last two path parts.
                    result = Path.GetDirectoryName(Path.GetDirectoryName(key));
                }
                catch (Exception e)
                {
                    Tracer.Error("Error reading location from registry", e);
                    return "";
                }
            }
            else
            {
                // On macOS the requested version is not passed on; the latest year found in
                // /Applications decides the folder for every call.
                var year = GetApplicationYear(AfterEffectsVersion.None);
                if (String.IsNullOrEmpty(year))
                {
                    Tracer.Warning("Cannot find application year");
                    return "";
                }

                // Example: year 2019 gives "/Applications/Adobe After Effects CC 2019/Adobe After
                // Effects CC 2019.app/Contents".
                result = $"/Applications/Adobe After Effects CC {year}/Adobe After Effects CC {year}.app/Contents";
            }

            if (afterEffectsVersion == AfterEffectsVersion.None)
            {
                // Only a default lookup whose directory exists is cached; a missing directory is
                // stored as empty, so the next call searches again, while this call still returns
                // the path it built.
                _applicationDirectory = Directory.Exists(result) ? result : "";
            }

            Tracer.Trace($"Application directory is '{result}'");
            return result;
        }

        /// <summary>
        /// Determines application version.
        /// </summary>
        /// <returns>Version in format X.Y.Z</returns>
        private static String _applicationVersion;

        /// <summary>
        /// Returns the version key name, taken from the enum for a named version or detected from
        /// the registry or the macOS Info.plist for None; failures return an empty string.
        /// </summary>
        public static String GetApplicationVersion(AfterEffectsVersion afterEffectsVersion = AfterEffectsVersion.None)
        {
            // We've already found application version
            if (!String.IsNullOrEmpty(_applicationVersion) && (afterEffectsVersion == AfterEffectsVersion.None))
            {
                return _applicationVersion;
            }
            var result = "";

            if (afterEffectsVersion == AfterEffectsVersion.None)
            {
                // Windows: HKEY_LOCAL_MACHINE->Software->Adobe->After Effects (find highest value)
                // macOS: /Applications/<product>/Adobe <product>.app/Contents/Info.plist "Adobe Product"
                if (Helpers.IsWindows())
                {
                    try
                    {
                        var subkeyNames = Win32Helpers.GetRegistry64SubKeyNames(RegistryHive.LocalMachine, @"SOFTWARE\Adobe\After Effects");
                        // No subkeys means no installation is registered; the empty result returns
                        // before the cache is touched.
                        if (subkeyNames.Length <= 0)
                        {
                            Tracer.Warning("Cannot find registry subkeys");
                            return "";
                        }

                        // Names are sorted as strings and the last one is taken as the newest,
                        // e.g. "22.0" and "23.0" give "23.0".
                        Array.Sort(subkeyNames);
                        result = subkeyNames[subkeyNames.Length - 1];
                    }
                    catch (Exception e)
                    {
                        Tracer.Error("Error reading version from registry", e);
                        return "";
                    }
                }
                else
                {
                    try
                    {
                        var year = GetApplicationYear(AfterEffectsVersion.None);
                        // An empty year means no matching folder in /Applications, which leaves
                        // the version empty.
                        if (year != "")
                        {
                            var dictionary = ReadPlistFile($"/Applications/Adobe After Effects CC {year}/Adobe After Effects CC {year}.app/Contents/Info.plist");
                            if (dictionary.ContainsKey("Adobe Product Version"))
                            {
                                // The plist value is a string such as "23.1.0"; the dynamic cast
                                // hands it to the string result.
                                result = (dynamic)dictionary["Adobe Product Version"];
                                // Only the major part is kept: "23.1.0" has its first dot at index
                                // 2, Remove(2) leaves "23", and appending ".0" gives "23.0". A
                                // value without a dot makes Remove throw, and the catch turns that
                                // into an empty result.
                                var dotOffset = result.IndexOf(".", 0);
                                result = result.Remove(dotOffset);
                                result += ".0";
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Error("Error reading version from Applications", e);
                        return "";
                    }
                }
                Tracer.Trace($"Latest application version is '{result}'");
            }
            else
            {
                // A named version takes its key name from the enum attribute without touching the
                // registry or the disk.
                result = afterEffectsVersion.GetRegistryVersion();
            }

            // Only default lookups are cached; an empty result is stored, but the IsNullOrEmpty
            // check above makes the next call detect again.
            if (afterEffectsVersion == AfterEffectsVersion.None)
            {
                // Cache application version
                _applicationVersion = result;
            }
            return result;
        }

        /// <summary>
        /// Cached latest year for default lookups; it can hold an empty string on macOS, which the
        /// check below treats as not cached.
        /// </summary>
        private static String _applicationYear;

        /// <summary>
        /// Finds application year.
        /// </summary>
        /// <returns>Year in format YYYY</returns>
        public static String GetApplicationYear(AfterEffectsVersion afterEffectsVersion = AfterEffectsVersion.None)
        {
            // We've already found application year
            if (!String.IsNullOrEmpty(_applicationYear) && afterEffectsVersion == AfterEffectsVersion.None)
            {
                return _applicationYear;
            }
            var result = "";
            if (afterEffectsVersion == AfterEffectsVersion.None)
            {
                // Windows: "Support Files" directory in the application directory
                // macOS: /Applications directory
                if (Helpers.IsWindows())
                {
                    // On Windows the year is read out of the directory path, which itself depends
                    // on the registry version lookup.
                    var applicationDirectory = GetApplicationDirectory(AfterEffectsVersion.None);
                    if (String.IsNullOrEmpty(applicationDirectory))
                    {
                        // Windows failures return null rather than empty and skip the cache, so
                        // callers test the result with IsNullOrEmpty.
                        return null;
                    }
                    var startIndex = applicationDirectory.IndexOf("After Effects CC ");
                    var endIndex = applicationDirectory.IndexOf("Support Files");
                    // Both markers must be found after the first character of the path.
                    if (!(startIndex > 0 && endIndex > 0))
                    {
                        return null;
                    }

                    startIndex += "After Effects CC ".Length;
                    // Example: in "...\After Effects CC 2019\Support Files" startIndex moves to
                    // the "2" after the prefix, and the length endIndex - startIndex - 1 stops
                    // before the separator, giving "2019".
                    result = applicationDirectory.Substring(startIndex, endIndex - startIndex - 1);
                    // Anything other than four parseable digits, such as a folder name without a
                    // year, is rejected with null.
                    if (result.Length != 4 || !Int32.TryParse(result, out var dummy))
                    {
                        return null;
                    }
                }
                else
                {
                    var directories = Directory.GetDirectories("/Applications").Where(item => item.Contains("After Effects CC "));
                    var maxYear = -1;
                    foreach (var directory in directories)
                    {
                        // All digits anywhere in the full path are joined, so "/Applications/Adobe
                        // After Effects CC 2019" gives "2019"; the largest number over all
                        // matching folders wins.
                        var digitChars = new String(directory.Where(c => Char.IsDigit(c)).ToArray());

                        if (Int32.TryParse(digitChars, out var currentYear) && currentYear > maxYear)
                        {
                            maxYear = currentYear;
                            result = currentYear.ToString();
                        }
                    }
                }

                // With no matching folder the result stays empty.
                Tracer.Trace($"Latest application year is '{result}'");
            }
            else
            {
                // For a named version the year is the value's display name taken from the enum.
                result = afterEffectsVersion.GetDisplayName();
            }
            if (afterEffectsVersion == AfterEffectsVersion.None)
            {
                _applicationYear = result;
            }
            return result;
        }

        /// <summary>
        /// Determines plugins directory.
        /// </summary>
        /// <returns>Plugins directory path</returns>
        public static String GetPluginsDirectory(AfterEffectsVersion afterEffectsVersion = AfterEffectsVersion.None)
        {
            // Windows: C:\Program Files (64-Bit)\<product folder>\Plug-ins
            // macOS: /Applications/<product folder>/<product>.app/Contents/Plug-ins
            return Path.Combine(GetApplicationRootDirectory(afterEffectsVersion), "Plug-ins");
        }

        /// <summary>
        /// Determines settings directory.
        /// </summary>
        /// <returns>Settings directory</returns>
        public static String GetSettingsDirectory()
        {
            // Settings live in a per-user folder named after the detected latest version, e.g.
            // "23.0"; other installed versions are not considered.
            var version = GetApplicationVersion();
            string result;
            if (Helpers.IsWindows())
            {
                result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "After Effects", version);
            }
            else
            {
                result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                      "Library",
                                      "Preferences",
                                      "Adobe",
                                      "After Effects",
                                      version);
            }

            // The folder counts only when it exists and holds at least one file matching "Adobe
            // After Effects * Prefs.txt"; otherwise null is returned.
            if (!Directory.Exists(result))
            {
                Tracer.Trace($"After Effects appdata directory not found");
                return null;
            }

            var di = new DirectoryInfo(result);
            var prefsFiles = di.GetFiles("Adobe After Effects * Prefs.txt");
            if (prefsFiles.Length == 0)
            {
                Tracer.Trace($"After Effects settings directory not found");
                return null;
            }
            return di.FullName;
        }

        public static String GetPreferencesFilePath()
        {
            try
            {
                // A null settings directory falls through to the warning and a null result.
                var settingsDirectory = GetSettingsDirectory();
                if (settingsDirectory != null)
                {
                    var directoryInfo = new DirectoryInfo(settingsDirectory);
                    var files = directoryInfo.GetFiles("Adobe After Effects * Prefs.txt");
                    // Exactly one prefs file is required; none or several means no file can be
                    // chosen, and null is returned.
                    if (files.Length == 1)
                    {
                        return files[0].FullName;
                    }
                }

                Tracer.Warning($"After Effects preferences file not found");
            }
            catch (Exception e)
            {
                // IO or access errors are logged as warnings and also yield null.
                Tracer.Warning($"After Effects preferences file not found: {e.Message}");
            }
            return null;
        }

        public static String GetUserDirectory()
        {
            // The user folder is named by year, so a missing year gives null.
            var year = GetApplicationYear();

            if (String.IsNullOrEmpty(year))
            {
                return null;
            }

            var path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (Helpers.IsMacintosh())
            {
                // On macOS the path gains a Documents level under the personal folder.
                path = Path.Combine(path, "Documents");
            }
            // E.g. year 2019 ends the path with Adobe/After Effects CC 2019.
            path = Path.Combine(path, "Adobe", $"After Effects CC {year}");
            return path;
        }

        /// <summary>
        /// Returns dictionary with parsed xml(plist) file
        /// </summary>
        private static Dictionary<String, Object> ReadPlistFile(String path)
        {
            // A missing file, or one without a plist root element, yields an empty dictionary.
            var plistResult = new Dictionary<String, Object>();

            if (File.Exists(path))
            {
                // Read content
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                // DTD processing is ignored and no resolver is set, so the plist's DOCTYPE
                // reference is neither fetched nor expanded.
                using (var reader = XmlReader.Create(path, settings))
                {
                    var doc = XDocument.Load(reader);
                    var plistElement = doc.Element("plist");

                    if (plistElement != null)
                    {
                        var dict = plistElement.Element("dict");
                        // Only the top-level dict under the plist root is parsed.
                        plistResult = ParsePlistElement(dict.Elements());
                    }
                }
            }

            return plistResult;
        }

        /// <summary>
        /// Expects children that alternate key then value, so element i is a key and element i + 1
        /// is its value; a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<String, Object> ParsePlistElement(IEnumerable<XElement> dictElements)
        {
            var result = new Dictionary<String, Object>();

            for (var i = 0; i < dictElements.Count(); i += 2)
            {
                var keyElement = dictElements.ElementAt(i);
                var valueElement = dictElements.ElementAt(i + 1);

                // The key element's text becomes the entry name, and the value is converted
                // according to its tag.
                result[keyElement.Value] = ParsePlistValue(valueElement);
            }

            return result;
        }

        private static Object ParsePlistValue(XElement val)
        {
            // Maps each plist tag to a .NET value, recursing into dict and array.
            switch (val.Name.ToString())
            {
                case "string":
                    return val.Value;

                case "integer":
                    // int.Parse and float.Parse throw on malformed text, and that exception
                    // propagates to the caller.
                    return int.Parse(val.Value);

                case "real":
                    return float.Parse(val.Value);

                case "true":
                    return true;

                case "false":
                    return false;

                case "dict":
                    return ParsePlistElement(val.Elements());

                case "array":
                    return val.Elements().Select(e => ParsePlistValue(e)).ToList();

                default:
                    // Any other tag, such as date or data, throws and aborts the whole read.
                    throw new ArgumentException("Unsupported");
            }
        }
    }
}
