/*
 * Finds Premiere Pro locations and settings on Windows and Mac, and installs or removes a
 * control-surface plugin entry. The application directory comes from the registry on Windows or a
 * probed /Applications path on Mac, and the plugins directory and Info.plist path are built from
 * it. The profile directory and preferences file are found by searching the user's Adobe folder
 * for "Profile Config" or preference files. Static fields cache the application directory and the
 * profile paths across calls. The language string comes from the Info.plist region on Mac or a
 * registry value on Windows, with en_US as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Zalbevan.PremiereProHelpers
{
    public static class PremiereProHelper
    {
        #region Private fields

        /// <summary>
        /// Cached only for calls without a specific version, and only when the directory exists.
        /// </summary>
        private static String _applicationDirectory;
        /// <summary>
        /// Set together with _preferencesFilePath by SetPaths; the cache is used only when both are
        /// non-empty.
        /// </summary>
        private static String _profileDirectory;
        private static String _preferencesFilePath;

        #endregion



        #region Plugin installation

        #region Change ControlSurfaceSettings file

        /// <summary>
        /// Reads the settings XML into AvailablePlugins, then adds or removes the plugin's entries
        /// in three lists, and writes the whole object back over the same file. Reading and writing
        /// exceptions propagate, so the method returns true only when nothing threw.
        /// </summary>
        public static Boolean ChangeControlSurfaceSettingsFile(Boolean isInstall, String controleSurfaceSettingsFilePath)
        {
            var objAvailablePlugins = new AvailablePlugins();
            // Resolved before the file is read, because install keys its plugin entry by a path
            // inside this directory.
            var premierProAppDirectory = GetPluginsDirectory();



            // Read AvailablePlugins object from xml file
            using (TextReader fileStream = new StreamReader(controleSurfaceSettingsFilePath))
            {
                var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(AvailablePlugins));

                objAvailablePlugins = (AvailablePlugins)xmlSerializer.Deserialize(fileStream);
                fileStream.Close();
            }

            if (isInstall == true)
            {

                // The new key is numbered by the list's current count, which is read before Add
                // runs: with PluginID0 through PluginID2 present, the new entry becomes PluginID3.
                objAvailablePlugins.PropList.PluginList.FirstOrDefault(x => x.Key == "ActivePluginIDs").PropList.PluginList.Add(
                    new PropPair
                    {
                        Key = "PluginID" + objAvailablePlugins.PropList.PluginList.FirstOrDefault(x => x.Key == "ActivePluginIDs").PropList.PluginList.Count,
                        Ustring = "Zalbevan.Ralvivio.ControlSurfacePlugIn"
                    });

                // The entry's key is the full path of Ralvivio.acsrf, and it carries ID and Name
                // pairs; removal later matches this entry by that key.
                objAvailablePlugins.PropList.PluginList.FirstOrDefault(y => y.Key == "PluginList").PropList.PluginList.Add(
                    new PropPair
                    {
                        Key = Path.Combine(premierProAppDirectory, "Ralvivio.acsrf"),
                        PropList = new PropList()
                        {
                            PluginList = new List<PropPair>
                            {
                                new PropPair
                                {
                                    Key = "ID",
                                    Ustring = "Zalbevan.Ralvivio.ControlSurfacePlugIn"
                                },
                                new PropPair
                                {
                                    Key = "Name",
                                    Ustring = "Zalbevan"
                                }
                            }
                        }
                    }
                );

                // The settings entry is keyed by the plugin ID and starts with an empty PropList.
                objAvailablePlugins.PropList.PluginList.FirstOrDefault(z => z.Key == "PluginSettingsList").PropList.PluginList.Add(
                    new PropPair
                    {
                        Key = "Zalbevan.Ralvivio.ControlSurfacePlugIn",
                        PropList = new PropList()
                    });

            }
            else
            {
                var objListActivePluginIDs = objAvailablePlugins.PropList.PluginList.FirstOrDefault(x => x.Key == "ActivePluginIDs").PropList.PluginList;
                // Removes every active ID whose value contains "Zalbevan", not only the one that
                // install added.
                objListActivePluginIDs.RemoveAll(x => x.Ustring.Contains("Zalbevan"));
                // Renumbers the remaining IDs so the keys stay contiguous: if PluginID0 and
                // PluginID2 remain, they become PluginID0 and PluginID1, and the next install
                // appends PluginID2.
                for (var i = 0; i < objListActivePluginIDs.Count; i++)
                {
                    objListActivePluginIDs[i].Key = "PluginID" + i;
                }

                // Plugin entries are keyed by the .acsrf path, which contains "Ralvivio", so
                // matching on the key removes them.
                objAvailablePlugins.PropList.PluginList.FirstOrDefault(y => y.Key == "PluginList").PropList.PluginList.RemoveAll(x => x.Key.Contains("Ralvivio"));
                objAvailablePlugins.PropList.PluginList.FirstOrDefault(x => x.Key == "PluginSettingsList").PropList.PluginList.RemoveAll(x => x.Key.Contains("Zalbevan"));
            }

            // Write AvailablePlugins object to xml file
            using (TextWriter textWriter = new StreamWriter(controleSurfaceSettingsFilePath))
            {
                var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(AvailablePlugins));
                xmlSerializer.Serialize(textWriter, objAvailablePlugins);
                textWriter.Close();
            }

            return true;
        }

        #endregion

        #region Get control surface file / app / plugin directories

        /// <summary>
        /// Returns null when the registry has no Premiere Pro subkeys; otherwise, the path is built
        /// under the roaming application data folder for the chosen version.
        /// </summary>
        public static String GetControlSurfaceSettingsFileDirection(PremiereProVersion premiereProVersion = PremiereProVersion.None)
        {
            // Version from enum
            var version = premiereProVersion.GetRegistryVersion();
            if (String.IsNullOrEmpty(version))
            {
                // New PP version
                var versionSubKeys = Win32Helpers.GetRegistry64SubKeyNames(RegistryHive.LocalMachine, "SOFTWARE\\Adobe\\Premiere Pro");
                if (versionSubKeys.Length == 0)
                {
                    Tracer.Warning("Cannot find registry subkeys");
                    return null;
                }

                // After sorting, the loop walks from the end and takes the last name that starts
                // with a digit: for "22.0", "23.0" and "Common", it skips "Common" and picks
                // "23.0". If no name starts with a digit, the loop ends on the first sorted name.
                Array.Sort(versionSubKeys);
                for (var i = versionSubKeys.Length - 1; i >= 0; i--)
                {
                    version = versionSubKeys[i];

                    // Ignore if doesn't start with number
                    if (Char.IsDigit(version[0]))
                    {
                        break;
                    }
                }
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Adobe\\Premiere Pro\\" + version + "\\ControlSurface\\ControlSurfaceSettings.xml";
        }

        #endregion

        #region Get premier pro application directory

        /// <summary>
        /// A call with a specific version neither reads nor updates the cache, so only version-less
        /// calls benefit from the cached value.
        /// </summary>
        public static String GetApplicationDirectory(PremiereProVersion premiereProVersion = PremiereProVersion.None)
        {


            if (String.IsNullOrEmpty(_applicationDirectory) == false && premiereProVersion == PremiereProVersion.None)
            {
                return _applicationDirectory;
            }

            // Windows failure paths return "" early and skip caching, so the next version-less
            // call retries the lookup.
            Tracer.Trace($"Reading PP application directory for '{premiereProVersion}'");

            var result = "";
            if (Helpers.IsWindows())
            {
                // Windows
                try
                {
                    // Version from enum
                    var version = premiereProVersion.GetRegistryVersion();

                    if (String.IsNullOrEmpty(version))
                    {
                        // New PP version
                        var versionSubKeys = Win32Helpers.GetRegistry64SubKeyNames(RegistryHive.LocalMachine, "SOFTWARE\\Adobe\\Premiere Pro");
                        if (versionSubKeys.Length == 0)
                        {
                            Tracer.Warning("Cannot find registry subkeys");
                            return "";
                        }

                        // Same selection as in GetControlSurfaceSettingsFileDirection: the
                        // highest-sorted subkey that starts with a digit.
                        Array.Sort(versionSubKeys);
                        for (var i = versionSubKeys.Length - 1; i >= 0; i--)
                        {
                            version = versionSubKeys[i];

                            // Ignore if doesn't start with number
                            if (Char.IsDigit(version[0]))
                            {
                                break;
                            }
                        }
                    }

                    Tracer.Trace($"Reading PP application directory from '{version}'");
                    // PluginInstallPath must be a non-empty string; any other type becomes null
                    // through the as cast and is treated as missing.
                    var registryValue = Win32Helpers.ReadRegistry64Value(RegistryHive.LocalMachine, $"Software\\Adobe\\Premiere Pro\\{version}", "PluginInstallPath") as String;
                    if (String.IsNullOrEmpty(registryValue))
                    {
                        Tracer.Warning("Cannot find registry key");
                        return "";
                    }

                    // MainPath is two folders over plugin's one
                    result = Path.GetDirectoryName(Path.GetDirectoryName(registryValue));
                }
                catch (Exception ex)
                {
                    Tracer.Error("Error reading location from registry", ex);
                    return "";
                }
            }
            else
            {
                string version;
                // With a specific version, the path is built from its display name and returned
                // without checking that it exists and without caching.
                if (premiereProVersion != PremiereProVersion.None)
                {
                    version = premiereProVersion.GetDisplayName();
                    return "/Applications/Adobe Premiere Pro CC " + version + "/Adobe Premiere Pro CC " + version + ".app/Contents";
                }

                // All versions
                foreach (var pp in EnumExtensions.GetEnumValues<PremiereProVersion>().Reverse())
                {
                    if (pp == PremiereProVersion.None)
                    {
                        continue;
                    }

                    version = pp.GetDisplayName();
                    result = "/Applications/Adobe Premiere Pro CC " + version + "/Adobe Premiere Pro CC " + version + ".app/Contents";

                    if (Directory.Exists(result))
                    {
                        break;
                    }
                }
            }

            if (premiereProVersion == PremiereProVersion.None)
            {
                // Caching only an existing directory means a miss is retried on the next call
                // instead of being remembered.
                _applicationDirectory = Directory.Exists(result) ? result : "";
            }

            Tracer.Trace("Application directory: '" + result + "'");
            return result;
        }

        #endregion

        #region Get premier pro plugins directory

        /// <summary>
        /// When the application directory is "", Path.Combine yields the relative path
        /// Plug-Ins/ControlSurface.
        /// </summary>
        public static String GetPluginsDirectory(PremiereProVersion premiereProVersion = PremiereProVersion.None)
        {
            return Path.Combine(GetApplicationDirectory(premiereProVersion), "Plug-Ins", "ControlSurface");
        }

        #endregion

        #endregion



        #region Profile

        #region Get profile directory

        /// <summary>
        /// Runs the shared search, which does nothing once both paths are cached, and may return
        /// null when nothing was found.
        /// </summary>
        public static String GetProfileDirectory()
        {
            GetProfileDirectoryAndPreferencesFilePath();
            return _profileDirectory;
        }

        #endregion

        #region Get preferences file path

        /// <summary>
        /// Same shared search as GetProfileDirectory; null means no preferences file was located.
        /// </summary>
        public static String GetPreferencesFilePath()
        {
            GetProfileDirectoryAndPreferencesFilePath();
            return _preferencesFilePath;
        }

        #endregion

        #region Get profile directory and preferences file path

        // Original directory:
        // 'C:\Users\UserName\Documents\Adobe\Premiere Pro\23.0\Profile-UserName'
        // 'C:\Users\UserName\Documents\Adobe\Premiere Pro\23.0\Profile Config'
        // Directory and file names can be changed

        private static void GetProfileDirectoryAndPreferencesFilePath()
        {
            // The profile directory is always the folder that contains the chosen preferences
            // file.
            void SetPaths(String preferencesFilePath)
            {
                _profileDirectory = Path.GetDirectoryName(preferencesFilePath);
                _preferencesFilePath = preferencesFilePath;
                Tracer.Trace("Profile directory found: '" + _profileDirectory + "'");
                Tracer.Trace("Preferences file  found: '" + _preferencesFilePath + "'");
            }

            // A failed search leaves the fields null, so the filesystem search runs again on every
            // later call.
            if (String.IsNullOrEmpty(_profileDirectory) == false &&
                String.IsNullOrEmpty(_preferencesFilePath) == false)
            {
                // Already set from previous run
                return;
            }

            try
            {
                Tracer.Trace("Getting profile directory and preferences file path");
                // Cleared first so an exception part-way through leaves both values null rather
                // than a mismatched pair.
                _profileDirectory = null;
                _preferencesFilePath = null;

                // Get base directory
                var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // On Mac, a Documents segment is appended to the personal folder path before the
                // Adobe folder.
                if (Helpers.IsMacintosh())
                {
                    baseDirectory = Path.Combine(baseDirectory, "Documents");
                }

                baseDirectory = Path.Combine(baseDirectory, "Adobe", "Premiere Pro");

                var baseDirectoryInfo = new DirectoryInfo(baseDirectory);
                Tracer.Trace("Profile base directory: '" + baseDirectoryInfo.FullName + "'");
                if (baseDirectoryInfo.Exists == false)
                {
                    Tracer.Warning("Profile base directory does not exist");
                    return;
                }

                // Search config file
                var configFileInfos = baseDirectoryInfo.GetFiles("Profile Config", SearchOption.AllDirectories);
                if (configFileInfos.Length == 0)
                {
                    Tracer.Warning("Profile config file is not found");

                    // Get last modified preferences file then
                    var preferencesFileInfoEnumerable = baseDirectoryInfo.GetFiles("Adobe Premiere Pro Prefs", SearchOption.AllDirectories);
                    if (preferencesFileInfoEnumerable.Length == 0)
                    {
                        Tracer.Warning("Preferences file is not found");
                        return;
                    }

                    // Without any config file, the most recently written preferences file in any
                    // subfolder is used.
                    SetPaths(preferencesFileInfoEnumerable.OrderBy(f => f.LastWriteTime).Last().FullName);
                    return;
                }

                if (configFileInfos.Length > 1)
                {
                    Tracer.Warning($"{configFileInfos.Length} profile config files found");
                }

                // Use each found config file
                foreach (var configFileInfo in configFileInfos)
                {
                    Tracer.Trace("Profile config file: '" + configFileInfo.FullName + "'");
                    var configFileContents = File.ReadAllText(configFileInfo.FullName);
                    // The lazy capture takes the text of the first CurrentProfile element only.
                    var match = Regex.Match(configFileContents, @"<CurrentProfile>(.+?)</CurrentProfile>");
                    if (match == null || match.Groups.Count != 2)
                    {
                        Tracer.Warning("Profile name not found");
                        continue;
                    }

                    // Check config file path
                    var profileConfigFilePath = Path.Combine(configFileInfo.DirectoryName, match.Groups[1].Value, "Adobe Premiere Pro Prefs");
                    Tracer.Trace("Preferences file path: '" + profileConfigFilePath + "'");
                    if (File.Exists(profileConfigFilePath) == false)
                    {
                        Tracer.Warning("Preferences file is not found: '" + profileConfigFilePath + "'");
                        continue;
                    }

                    SetPaths(profileConfigFilePath);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("Cannot get profile directory", ex);
            }
        }
        #endregion

        #region Get language string

        /// <summary>
        /// Returns a language code in the form used by the Keyboard Shortcuts folder names, and
        /// falls back to en_US on any miss or error.
        /// </summary>
        public static String GetLanguageString()
        {
            if (Helpers.IsMacintosh())
            {
                var plistElements = ReadPlistFile();
                if (plistElements.ContainsKey("CFBundleDevelopmentRegion"))
                {
                    // The plist value is an Object, so only a string equal to one of these region
                    // names matches; anything else falls through to the later checks.
                    switch (plistElements["CFBundleDevelopmentRegion"])
                    {
                        case "English":
                            return "en_US";
                        case "French":
                            return "fr_FR";
                        case "German":
                            return "de_DE";
                        case "Italian":
                            return "it_IT";
                        case "Japanese":
                            return "ja_JP";
                        case "Spanish":
                            return "es_ES";
                        case "Korean":
                            return "ko_KR";
                        case "Chinese":
                            return "zh_CN";
                        case "Russian":
                            return "ru_RU";
                        case "Brazilian Portugese":
                            return "pt_BR";
                    }
                }
            }

            if (Helpers.IsWindows())
            {
                try
                {
                    using (var softwareRegistryKey = Registry.CurrentUser.OpenSubKey("Software\\Adobe\\Premiere Pro"))
                    {
                        if (softwareRegistryKey != null)
                        {
                            // Takes the first version subkey, in the order GetSubKeyNames returns,
                            // that holds a string Language value.
                            foreach (var subKeyName in softwareRegistryKey.GetSubKeyNames())
                            {
                                using (var subKey = softwareRegistryKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey?.GetValue("Language") is String language)
                                    {
                                        return language;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Error("Error reading language from Registry", ex);
                }
            }

            Tracer.Warning("Cannot find language, returning default one");
            return "en_US";

        }
        #endregion
        #region Read plist (info) file

        /// <summary>
        /// Returns an empty dictionary when Info.plist is missing or has no plist root; errors
        /// while loading or parsing the XML propagate to the caller.
        /// </summary>
        public static Dictionary<String, Object> ReadPlistFile()
        {
            var result = new Dictionary<String, Object>();
            var infoFilePath = Path.Combine(GetApplicationDirectory(), "Info.plist");
            if (File.Exists(infoFilePath))
            {
                var document = XDocument.Load(infoFilePath);
                var plistElement = document.Element("plist");
                if (plistElement != null)
                {
                    // Parses the children of the top-level dict element as alternating key and
                    // value elements.
                    result = ParsePlistElement(plistElement.Element("dict").Elements());
                }
            }

            return result;
        }
        #endregion
        #region Parse plist element

        /// <summary>
        /// Reads elements in pairs, so &lt;key&gt;A&lt;/key&gt;&lt;string&gt;b&lt;/string&gt; gives
        /// A = "b". A repeated key keeps its last value, and an odd element count makes ElementAt
        /// throw for the missing value.
        /// </summary>
        private static Dictionary<String, Object> ParsePlistElement(IEnumerable<XElement> dictElements)
        {
            var dict = new Dictionary<String, Object>();
            for (var i = 0; i < dictElements.Count(); i += 2)
            {
                var keyElement = dictElements.ElementAt(i);
                var valueElement = dictElements.ElementAt(i + 1);
                dict[keyElement.Value] = ParsePlistValue(valueElement);
            }

            return dict;
        }

        #endregion
        #region Parse plist value

        /// <summary>
        /// Converts by element name, recursing for dict and array. Real numbers use the invariant
        /// culture, integers use Int32.Parse, and any other element name throws ArgumentException.
        /// </summary>
        private static Object ParsePlistValue(XElement val)
        {
            switch (val.Name.ToString())
            {
                case "string":
                    return val.Value;
                case "integer":
                    return Int32.Parse(val.Value);
                case "real":
                    return Single.Parse(val.Value, CultureInfo.InvariantCulture);
                case "true":
                    return true;
                case "false":
                    return false;
                case "dict":
                    return ParsePlistElement(val.Elements());
                case "array":
                    return val.Elements().Select(e => ParsePlistValue(e)).ToList();
                default:
                    throw new ArgumentException("Unsupported");
            }
        }

        #endregion 

        #endregion
    }
}
