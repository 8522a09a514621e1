/*
 * Finds the folders where the plugin's remote scripts belong inside each installed copy of the
 * host application. On Windows it scans Program Files for application folders that have a
 * Resources subfolder, and creates each script folder that is missing; folders it cannot create
 * are left out. On other systems it takes each /Applications entry whose path contains the
 * application name and builds the script path without checking or creating it. PluginInstalled
 * runs the same lookup, so on Windows a call to it can create folders.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    internal static class AbletonHelpers
    {
        public static Boolean PluginInstalled() => GetAllPluginDirectories().All(Directory.Exists);

        public static List<String> GetAllPluginDirectories(Boolean appendZalbevanSubfolder = false)
        {
            var results = new List<String>();
            // Windows returns early, so the /Applications branch below handles every case where
            // Helpers.IsWindows is false.
            if (Helpers.IsWindows())
            {
                var abletonDirsForPc = GetAllAbletonAppDirsForPC();
                if (abletonDirsForPc != null)
                {
                    foreach (var abletonDirForPc in abletonDirsForPc)
                    {
                        var dir = GetPathToRemoteScripts(Path.Combine(abletonDirForPc, "Resources\\MIDI Remote Scripts"), appendZalbevanSubfolder);
                        // GetFullPath normalizes the combined path before the existence check and
                        // before it is added to the results.
                        dir = Path.GetFullPath(dir);
                        if (!Directory.Exists(dir))
                        {
                            Tracer.Trace($">>>>>> {dir} doesn't exist, try creating it.");
                            try
                            {
                                Directory.CreateDirectory(dir);
                            }
                            catch (Exception)
                            {
                                // A folder that cannot be created, for example because access is
                                // denied, is skipped and not added to the results.
                                continue;
                            }
                        }
                        results.Add(dir);
                        Tracer.Trace($">>>>>> {dir} found.");
                    }
                }
                return results;
            }
            var abletonDirsForMac = GetAllAbletonAppDirsForMac();
            if (abletonDirsForMac != null)
            {
                foreach (var abletonDirForMac in abletonDirsForMac)
                {
                    // With the flag set, "/Applications/X.app" becomes
                    // "/Applications/X.app/Contents/App-Resources/MIDI Remote
                    // Scripts/Zalbevan/ZalbevanLive".
                    String dir = GetPathToRemoteScripts(Path.Combine(abletonDirForMac, "Contents/App-Resources", "MIDI Remote Scripts"), appendZalbevanSubfolder);
                    results.Add(dir);
                }
            }
            return results;
        }

        public static List<String> GetAllAbletonAppDirsForPC()
        {
            Tracer.Trace("GetAllAbletonAppDirsForPC");
            // Only the Program Files folder reported for the running process is searched; a
            // missing parent folder yields null, not an empty list.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Ableton");
            if (!Directory.Exists(path))
            {
                Tracer.Trace(">>>>>> " + path + " exists.");
                return null;
            }
            IEnumerable<String> enumerable;
            try
            {
                enumerable = Directory.EnumerateDirectories(path);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Could not get directories. Error: " + ex.Message + ". Returning null.");
                return null;
            }
            if (enumerable == null)
                return null;
            var list = new List<String>();
            foreach (var text in enumerable)
            {
                // Only direct children that contain a Resources folder count as application
                // folders.
                if (!Directory.Exists(Path.Combine(text, "Resources")))
                    continue;
                list.Add(text);
                Tracer.Trace("path " + text + " exists and has subfolder Resources");
            }
            return list;
        }

        /// <summary>
        /// Returns null when the Applications folder cannot be listed.
        /// </summary>
        public static List<String> GetAllAbletonAppDirsForMac()
        {
            var message = "GetAllAbletonAppDirsForMac";
            Tracer.Trace(message);
            var path = "/Applications";
            String[] array = null;
            try
            {
                array = Directory.GetDirectories(path);
            }
            catch (Exception)
            {
                return null;
            }
            if (array == null)
                return null;
            // ContainsNoCase is applied to the full path, so any /Applications entry whose path
            // contains the name is kept.
            var enumerable = array.Where(x => x.ContainsNoCase("Ableton Live"));
            if (enumerable == null)
                return null;
            return enumerable.ToList();
        }

        /// <summary>
        /// Appends "Zalbevan" to the parent, or "Zalbevan/ZalbevanLive" when the flag is set, so
        /// ".../MIDI Remote Scripts" becomes ".../MIDI Remote Scripts/Zalbevan/ZalbevanLive".
        /// </summary>
        private static String GetPathToRemoteScripts(String pathToParentDirWhereMidiRemoteScripts, Boolean appendZalbevanSubfolder)
        {
            var text = Path.Combine(pathToParentDirWhereMidiRemoteScripts, "Zalbevan");
            if (appendZalbevanSubfolder)
                return Path.Combine(text, "ZalbevanLive");
            return text;
        }
    }
}
