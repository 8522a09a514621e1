/*
 * Reads OBS Studio settings from its ini files and turns lists of names into plugin action
 * parameters. global.ini is found under the user's application-data folder on Windows, and under
 * Library/Application Support in the personal folder otherwise. Its Basic/ProfileDir value names
 * the profile folder whose basic.ini supplies the WebsocketAPI port and authentication flag.
 * Missing files or values are logged, and the port falls back to 4444 and the flag to false.
 * ToPluginActionParamWithId keeps ids stable across refreshes, using TryGetKeyByValueInDict for
 * reverse lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zalbevan.ObsStudioPlugin.Utilities
{
    public static class Utils
    {
        #region const

        private const string folder_obs_studio = "obs-studio";
        private const string global_ini = "global.ini";

        private const string basic_ini = "basic.ini";
        private const string profile_dir_key = "ProfileDir";

        private const string section_websocket_api = "WebsocketAPI";

        private const string server_port_key = "ServerPort";
        private const string auth_required_key = "AuthRequired";

        // current user folders
        private const string mac_os_folder_library = "Library";
        private const string mac_os_folder_app_support = "Application Support";


        // default port for obs-websocket
        private const int obs_ws_default_port = 4444;

        #endregion const


        #region Find OBS Settings (in 'global.ini' + 'ProfileDir' folder 'basic.ini')

        /// <summary>
        /// Each name becomes a parameter whose id and display name are both the name itself. A null
        /// or empty list gives null, not an empty array.
        /// </summary>
        public static PluginActionParameter[] ToPluginActionParam(List<string> listCollection, string groupName)
        {
            if (listCollection == null || listCollection.Count == 0)
            {
                return null;
            }

            var res = listCollection.Select(item => new PluginActionParameter(item, item, groupName));
            if (res == null)
            {
                return null;
            }

            return res.ToArray();
        }

        // item1, 2, 3 | item2, 1, 3 |  item2, 1, 4
        // idMap:     2              | 1              | 3
        public static PluginActionParameter[] ToPluginActionParamWithId(List<string> listCollection, string groupName, Dictionary<string, string> itemsIdNamesBefore, out Boolean areEqual,
                                                                        out Dictionary<string, string> itemsIdNamesAfter)
        {
            // initialize 'out parameter'
            itemsIdNamesAfter = new Dictionary<String, String>();

            // Keeps ids stable across refreshes. A name seen before keeps its id, and a new name
            // takes the id of the next vanished name, or a fresh GUID if none is left. For
            // example, before {A:"s1", B:"s2"} and list ["s1","s3"] give {A:"s1", B:"s3"}, with
            // areEqual false.
            if (listCollection == null || listCollection.Count == 0)
            {
                // areEqual is true only when both sides are null, or both have a count of 0. A
                // null map with an empty list gives false, because null and 0 differ.
                areEqual = itemsIdNamesBefore?.Count == listCollection?.Count;

                return null;
            }

            // list to return
            List<PluginActionParameter> arrItems = new List<PluginActionParameter>();

            //actual obs
            List<String> arrOBSItems = itemsIdNamesBefore?.Values.ToList() ?? new List<String>();


            // IF WE REMOVE THE NEW SCENES FROM OBS STUDIO WE HAVE TO REMOVE SCENES FROM ZALBEVAN AS WELL
            // excludes obsOnly elements from the 'arrOBs' the values only not the keys !!
            List<String> r_Only_OBSItems = arrOBSItems.Except(listCollection).ToList();      // VALUES
            // Names present in both lists keep their old ids. Only names in this list need an id
            // found for them.
            List<String> r_Only_Louped_Items = listCollection.Except(arrOBSItems).ToList();  // VALUES

            // The result follows the order of listCollection, not the order of the previous map.
            for (int i = 0; i < listCollection.Count; i++)
            {
                String itemSourceOrSceneName = listCollection[i];

                String key;

                // add new scene ...
                if (r_Only_Louped_Items.Contains(itemSourceOrSceneName))
                {
                    // When a vanished name is left, its key is found by reverse lookup of its
                    // value; otherwise a new GUID string becomes the id.
                    key = r_Only_OBSItems.Count > 0 ? itemsIdNamesBefore.TryGetKeyByValueInDict(r_Only_OBSItems[0]) : Guid.NewGuid().ToString();
                    // Each vanished name gives its id once.
                    if (r_Only_OBSItems.Count > 0)
                    {
                        r_Only_OBSItems.RemoveAt(0);
                    }
                }
                else
                {
                    // A known name reuses its previous id through a reverse lookup on the old map.
                    key = itemsIdNamesBefore.TryGetKeyByValueInDict(itemSourceOrSceneName);
                }

                // A name without a key is skipped entirely and appears in neither the returned
                // array nor itemsIdNamesAfter.
                if (key.IsNullOrEmpty())
                {
                    Tracer.Error("OBS: id for '" + itemSourceOrSceneName + "' is null ");
                    continue;
                }

                // Add item to return
                if (!itemsIdNamesAfter.ContainsKey(key))
                {
                    itemsIdNamesAfter.Add(key, itemSourceOrSceneName); // to dict...
                }

                arrItems.Add(new PluginActionParameter(key, itemSourceOrSceneName, groupName)); // to list ..
            }

            // areEqual needs equal counts and every old key/value pair present in the new map. A
            // null previous map always gives false.
            areEqual = itemsIdNamesBefore != null && itemsIdNamesBefore.Count == itemsIdNamesAfter.Count && !itemsIdNamesBefore.Except(itemsIdNamesAfter).Any();

            return arrItems.ToArray();
        }

        // Maybe: "Bi-directional dictionary", I may also create this by reversing key-value pairs in the opposite dictionary...
        public static T TryGetKeyByValueInDict<T, W>(this Dictionary<T, W> dict, W val)
        {
            // A linear scan returns the first key whose value equals val under the default
            // comparer. With no match or a null dictionary it returns default(T), which is null
            // for string keys.
            T ret = default(T); // null
            if (dict != null)
            {
                foreach (KeyValuePair<T, W> entry in dict)
                {
                    if (EqualityComparer<W>.Default.Equals(entry.Value, val))
                    {
                        ret = entry.Key;
                        break;
                    }
                }
            }

            return ret;
        }

        // -------------------- global.ini -----------------

        // get Language setting value
        // https://obsproject.com/wiki/Existing-App-OBS-Studio-Integration
        public static string GetLanguage()
        {
            // Returns General/Language from global.ini, or null when the file or the key is
            // missing. A missing file is logged as an error.
            string fullPath = GetPathTo_global_ini();

            string ret = null;

            // global.ini --> General_Value --> Language_Value --> Format: language (e.g. 'zh-CN', 'tr-TR')  
            if (File.Exists(fullPath))
            {
                IniFile iniSettings = new IniFile(fullPath, ";");

                ret = iniSettings.GetValue("General", "Language", null);

                Tracer.Trace("OBS: lang settings: " + ret);
            }
            else
            {
                Tracer.Error("OBS: cannot find 'global.ini' file in '" + fullPath + "' ");
            }

            return ret;
        }

        private static String GetPathTo_global_ini()
        {
            // prepare obs_ProfileDir
            string envAppDataFolder;

            // Windows uses the roaming application-data folder. Any other system uses the
            // Library/Application Support path under the personal folder that these constants
            // name.
            if (Helpers.IsWindows())
            {
                envAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else
            {
                envAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), mac_os_folder_library, mac_os_folder_app_support);
            }

            // ...\AppData\Roaming\obs-studio\global.ini
            string fullPath = Path.Combine(envAppDataFolder, folder_obs_studio, global_ini);
            Tracer.Trace("OBS: global.ini: " + fullPath);

            return fullPath;
        }



        private static String GetPathTo_basic_ini()
        {
            // step 1: get 'global.ini'
            string pathTo_global_ini = GetPathTo_global_ini();

            // step 2 : get  'ProfileDir'
            string basic_ProfileDirValue = GetValueByKeyFromIni(pathTo_global_ini, "Basic", profile_dir_key);
            // A missing ProfileDir makes this method return null. GetValueByKeyFromIni then finds
            // no file, because File.Exists(null) is false, so callers fall back to their defaults.
            if (String.IsNullOrEmpty(basic_ProfileDirValue))
            {
                Tracer.Warning("OBS: ProfileDir_Value is null");
                return null;
            }

            // combine
            var path = Path.GetDirectoryName(pathTo_global_ini);
            // например, "...\Roaming\obs-studio\basic\profiles\2020-10-01_15-02-08\basic.ini"
            return Path.Combine(path, "basic", "profiles", basic_ProfileDirValue, basic_ini);
        }

        private static String GetValueByKeyFromIni(String fullPathToIniFile, String sectionName, String key)
        {
            // Shared reader that returns null when the file is absent or the key is missing, and
            // logs each lookup with its result.
            string ret = null;
            if (File.Exists(fullPathToIniFile))
            {
                IniFile iniSettings = new IniFile(fullPathToIniFile, ";");

                ret = iniSettings.GetValue(sectionName, key, null);

                Tracer.Trace("OBS: '" + fullPathToIniFile + "',  section: '" + sectionName + "': '" + key + "': '" + ret + "' ");
            }
            else
            {
                Tracer.Error("OBS: cannot find file '" + fullPathToIniFile + "' ");
            }

            return ret;
        }


        #region hack - also in sub ..

        [Obsolete]
        private static String Get_ProfileDir_Value(String fullPathToIniFile)
        {
            string ret = null;
            if (File.Exists(fullPathToIniFile))
            {
                IniFile iniSettings = new IniFile(fullPathToIniFile, ";");

                ret = iniSettings.GetValue("Basic", profile_dir_key, null);

                Tracer.Trace("OBS: ProfileDir: " + ret);
            }
            else
            {
                Tracer.Error("OBS: cannot find file '" + fullPathToIniFile + "' ");
            }

            return ret;
        }

        #endregion

        // -------------------- basic.ini  -----------------
        public static Int32 GetServerPort()
        {
            // The port comes from the WebsocketAPI section of the current profile's basic.ini.
            string serverPort_Value = GetValueByKeyFromIni(
                                                           GetPathTo_basic_ini(),
                                                           section_websocket_api,
                                                           server_port_key);

            if (String.IsNullOrEmpty(serverPort_Value))
            {
                Tracer.Warning("OBS: ServerPort_Value is null");
                return obs_ws_default_port;
            }

            // convert
            Int32 ret = 0;
            // "4455" gives 4455. Text that does not parse, such as "44a4", or a value too large
            // for Int32, throws and falls back to 4444.
            try
            {
                ret = Convert.ToInt32(serverPort_Value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                ret = obs_ws_default_port;
            }

            return ret;
        }

        /// <summary>
        /// OBS Studio counts as installed once it has written its global.ini.
        /// </summary>
        public static Boolean IsObsStudioInstalled() => File.Exists(GetPathTo_global_ini());

        public static Boolean IsAuthRequired()
        {
            // The flag comes from the WebsocketAPI section of the current profile's basic.ini. A
            // missing file, key or value yields false.
            string authRequired_Value = GetValueByKeyFromIni(
                                                             GetPathTo_basic_ini(),
                                                             section_websocket_api,
                                                             auth_required_key);

            Boolean ret = false;
            if (String.IsNullOrEmpty(authRequired_Value))
            {
                Tracer.Warning("OBS: AuthRequired_Value is null");
                return ret;
            }

            try
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case, so "True" gives
                // true. Text such as "1" throws and is caught, giving false.
                return Convert.ToBoolean(authRequired_Value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return ret;
            }
        }
        #endregion Find OBS Settings (in 'global.ini' + 'ProfileDir' folder 'basic.ini')
    }
}
