/*
 * Loads plugin metadata from a PluginInfo.json manifest into a RemotePluginInfo whose properties
 * can only be set here. The manifest can sit in a plugin directory, be a standalone file, or be
 * packed inside a package archive. The directory and file readers pass the manifest's own folder
 * into TryReadFromJsonString, which checks Name, Version and PluginType and then resolves file
 * paths against that folder. The package reader passes no folder. The readers report failure by
 * returning false with a null result, and they log the reason through Tracer.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Zalbevan;

namespace EvteFen
{
    public sealed partial class RemotePluginInfo
    {
        /// <summary>
        /// The same name is used to find the manifest in a directory and inside a package archive.
        /// </summary>
        public static readonly String PluginInfoFileName = "PluginInfo.json";

        /// <summary>
        /// Required; always non-blank and trimmed once parsing has succeeded.
        /// </summary>
        public String Name { get; private set; }
        public Version Version { get; private set; }

        // type to distinguish Mini plugins, Neo plugins, etc
        public string PluginType { get; private set; }

        // optional filePath values are null if not specified or point to nonexistant files
        public string PluginFilePath { get; private set; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
        public string IconFilePath { get; private set; }
        public string Author { get; private set; }
        public string Copyright { get; private set; }
        public string HomePageUrl { get; private set; }
        public string SupportPageUrl { get; private set; }
        public string License { get; private set; }
        public String LicenseUrl { get; private set; }
        public RemotePluginCapabilities PluginCapabilities { get; private set; }

        /// <summary>
        /// The folder that contains the manifest; null when the manifest came from a package or a
        /// bare JSON string.
        /// </summary>
        public DirectoryInfo PluginDirectory { get; private set; }

        /// <summary>
        /// Exceptions from path combining or file reading are caught only at this level; they are
        /// logged and turned into false.
        /// </summary>
        public static bool TryReadFromDirectory(String pluginDirectoryPath, out RemotePluginInfo remotePluginInfo)
        {
            try
            {
                return RemotePluginInfo.TryReadFromFile(System.IO.Path.Combine(pluginDirectoryPath, PluginInfoFileName), out remotePluginInfo);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "RemotePluginInfo.TryReadFromDirectory() failed to read PluginInfo from directory " + pluginDirectoryPath + ".");
            }
            remotePluginInfo = null;
            return false;
        }

        /// <summary>
        /// Null or empty file content returns false without attempting a parse.
        /// </summary>
        public static bool TryReadFromFile(String filePath, out RemotePluginInfo remotePluginInfo)
        {
            Tracer.Trace("RemotePluginInfo.TryReadFromFile() filePath=" + filePath + ".");
            String json = IoHelpers.ReadTextFile(filePath);
            if (!String.IsNullOrEmpty(json))
            {
                // ReadFilePath resolves the file paths against PluginDirectory while parsing.
                if (RemotePluginInfo.TryReadFromJsonString(json, out remotePluginInfo, new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(filePath)))))
                {
                    return true;
                }
            }
            remotePluginInfo = null;
            return false;
        }

        /// <summary>
        /// Checks run in order Name, Version, PluginType, PluginFilePath, and the first failure
        /// returns false. remotePluginInfo stays null until every check has passed. Malformed JSON
        /// throws in JObject.Parse and ends up in the catch.
        /// </summary>
        public static bool TryReadFromJsonString(String jsonString, out RemotePluginInfo remotePluginInfo, DirectoryInfo pluginDirectory = null)
        {
            remotePluginInfo = null;
            try
            {
                Tracer.Trace("RemotePluginInfo.TryReadFromJsonString() jsonString=" + jsonString.GetExtract() + ".");
                JObject root = JObject.Parse(jsonString);
                var remote = new RemotePluginInfo { PluginDirectory = pluginDirectory };
                remote.Name = ReadString(root, "Name");
                if (String.IsNullOrWhiteSpace(remote.Name))
                {
                    Tracer.Error("RemotePluginInfo.TryReadFromJsonString() did not specify required Name property.");
                    return false;
                }

                Version version;
                // Version.TryParse needs at least major.minor: "1.0" or "1.2.3" parse, but "1" or
                // a missing value fails.
                if (!Version.TryParse(ReadString(root, "Version"), out version))
                {
                    Tracer.Error("RemotePluginInfo.TryReadFromJsonString() did not specify required Version property.");
                    return false;
                }
                remote.Version = version;

                remote.PluginType = ReadString(root, "PluginType");
                // Any type other than DeckPluginType rejects the whole manifest.
                if (!remote.PluginType.EqualsNoCase(RemotePluginInfo.DeckPluginType))
                {
                    Tracer.Error("RemotePluginInfo.TryReadFromJsonString() only supports the " + RemotePluginInfo.DeckPluginType + " PluginType at the moment.");
                    return false;
                }

                // A null result means the value was missing or the file does not exist on disk;
                // either one rejects the manifest.
                remote.PluginFilePath = ReadFilePath(root, remote, "PluginFilePath");
                if (remote.PluginFilePath == null)
                {
                    return false;
                }
                // A failure here leaves the property null without rejecting the manifest, although
                // ReadFilePath still logs an error.
                remote.IconFilePath = ReadFilePath(root, remote, "IconFilePath");  // optional

                remote.DisplayName = ReadString(root, "DisplayName");
                remote.Description = ReadString(root, "Description");

                remote.Author = ReadString(root, "Author");
                remote.Copyright = ReadString(root, "Copyright");
                remote.HomePageUrl = ReadString(root, "HomePageUrl");
                remote.SupportPageUrl = ReadString(root, "SupportPageUrl");
                remote.License = ReadString(root, "License");
                remote.LicenseUrl = ReadString(root, "LicenseUrl");
                // Flag names, comma-separated; none when missing.
                Enum.TryParse(ReadString(root, "PluginCapabilities"), true, out RemotePluginCapabilities capabilities);
                remote.PluginCapabilities = capabilities;

                // Assigned only here, after every required check has passed.
                remotePluginInfo = remote;
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "RemotePluginInfo.TryReadFromJsonString() failed to parse JSON; must be standard .json format.");
            }
            return false;
        }


        /// <summary>
        /// The JSON is read straight out of the archive, so PluginDirectory stays null for the
        /// result.
        /// </summary>
        public static bool TryReadFromPackage(String filePath, out RemotePluginInfo remotePluginInfo)
        {
            remotePluginInfo = null;

            try
            {
                Tracer.Trace("RemotePluginInfo.TryReadFromPackage() filePath=" + filePath + ".");
                String json = ZipHelpers.ExtractTextFile(filePath, PluginInfoFileName);

                return RemotePluginInfo.TryReadFromJsonString(json, out remotePluginInfo);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "RemotePluginInfo.TryReadFromPackage() failed to extract the " + RemotePluginInfo.PluginInfoFileName + " file.");
            }
            return false;
        }

        /// <summary>
        /// An absent property yields null; otherwise the value is returned with surrounding
        /// whitespace removed.
        /// </summary>
        private static String ReadString(JObject root, string propertyName)
        {
            return ((string)root[propertyName])?.Trim();
        }

        /// <summary>
        /// Unlike ReadString, the raw value is not trimmed. On Windows, forward slashes become
        /// backslashes so a manifest can use "/" everywhere: "bin/Plugin.dll" becomes
        /// "bin\Plugin.dll" before it is resolved against PluginDirectory. The returned path is
        /// guaranteed to exist only at the moment of the File.Exists check.
        /// </summary>
        private static String ReadFilePath(JObject root, RemotePluginInfo remotePluginInfo, string propertyName)
        {
            String path = (String)root[propertyName];
            if (String.IsNullOrWhiteSpace(path))
            {
                String msg = "RemotePluginInfo.ReadFilePath() did not find the specified " + propertyName + " value.";
                Tracer.Error(msg);
                return null;
            }

            if (Helpers.IsWindows())
            {
                path = path.Replace('/', '\\');
            }
            path = remotePluginInfo.PluginDirectory.GetSubitemPath(path);
            if (!File.Exists(path))
            {
                Tracer.Error("RemotePluginInfo.ReadFilePath() failed to find the specified " + propertyName + " file " + path + ".");
                return null;
            }
            return path;
        }
    }
}
