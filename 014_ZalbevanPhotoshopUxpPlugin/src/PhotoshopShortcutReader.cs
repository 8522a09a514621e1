/*
 * Finds Photoshop's keyboard shortcut file, parses it, and turns its Menu and Command entries into
 * plugin actions with keyboard shortcuts. ReadShortcutActions drives the flow: GetPath picks a
 * history file in the settings directory or the installed language's default shortcut file,
 * LoadShortcutsXmlDoc loads it or falls back to an embedded file, and ReadCommandsAndTools walks
 * the root's children. Each shortcut text goes through GetKeyboarShorcut and GetKeyboardKey, which
 * return null when the text is missing or not recognised, so an action may have no shortcut. The
 * only state is the application object passed to the constructor and the fixed top group name.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using static Zalbevan.PhotoshopUxpPlugin.PhotoshopApplication;

    public class PhotoshopShortcutReader
    {
        private PhotoshopApplication _photoshopApplication;
        /// <summary>
        /// Top-level group prefix: every action's group is this, a comma, then "Menu" or
        /// "Commands".
        /// </summary>
        private string _mainGroupName = "Photoshop";

        public PhotoshopShortcutReader(PhotoshopApplication photoshopApplication)
        {
            this._photoshopApplication = photoshopApplication;
        }

        /// <summary>
        /// Returns the command actions as Item1 and the tool actions as Item2. The language of the
        /// latest installed version decides which localised file GetPath picks. When no file is
        /// found the path is null and the embedded default is parsed instead.
        /// </summary>
        public Tuple<List<PluginAction>, List<PluginAction>> ReadShortcutActions()
        {
            List<PluginAction> commandActions = new List<PluginAction>();
            List<PluginAction> toolActions = new List<PluginAction>();
            Tuple<List<PluginAction>, List<PluginAction>> groups = Tuple.Create(commandActions, toolActions);

            var languageCode = _photoshopApplication.LatestInstalledVersion.Language;
            var shortcutsXmlPath = this.GetPath(languageCode);
            var doc = LoadShortcutsXmlDoc(shortcutsXmlPath);

            var actions = this.ReadCommandsAndTools(doc);

            (var commands, var tools) = actions;

            commandActions.AddRange(commands);
            toolActions.AddRange(tools);

            return groups;
        }
        
        /// <summary>
        /// Reads forward to the first Version element and returns its value attribute, which is
        /// null if that attribute is absent. A document with no Version element throws.
        /// </summary>
        private string ReadVersion(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                if (!reader.ReadToFollowing("Version"))
                {
                    throw new InvalidOperationException("No Version info");
                }

                return reader.GetAttribute("value");
            }
        }

        /// <summary>
        /// Only direct children of the root element are visited, and each one yields zero, one or
        /// two actions. Panel-marked Menu and Command names yield a pair of tool actions, one
        /// suffixed Arg_Str and one Chr. Names with the Arg_Str marker are skipped, and all other
        /// entries yield one command action.
        /// </summary>
        private Tuple<List<PluginAction>, List<PluginAction>> ReadCommandsAndTools(XmlDocument doc)
        {
            List<PluginAction> commandActions = new List<PluginAction>();
            List<PluginAction> toolActions = new List<PluginAction>();
            Tuple<List<PluginAction>, List<PluginAction>> groups = Tuple.Create(commandActions, toolActions);

            foreach (XmlNode node in doc.DocumentElement)
            {
                if (node.Name == "Menu")
                {
                    var groupName = "Menu";
                    var name = node.Attributes.GetNamedItem("Name").InnerText;
                    // For Chr menu entries, the Arg_Str variant takes its key from the first
                    // root-level Key element with Value Panl whose Data child matches the panel
                    // name. The Chr variant takes the menu node's own text. panelKey is null when
                    // no node matches, and that action then has no shortcut.
                    if (name.StartsWith("Chr"))
                    {
                        var panelName = name.TrimStart("@panel".ToCharArray());
                        var panelText = node.InnerText;
                        var path = "/Key[@Value='Panl']/Data[@Value='" + panelName + "']";
                        var selectNodes = doc.DocumentElement.SelectNodes(path);
                        var panelKey = (selectNodes != null && selectNodes.Count > 0 ? selectNodes.Item(0) : null)?.InnerText;

                        PluginAction GetAction(bool hasParameter)
                        {
                            // The id drops commas from the panel name while the action name keeps
                            // them, so the two differ only when the name contains commas.
                            var displayName = panelName.Replace(",", string.Empty);
                            var guid = displayName + (hasParameter ? "Arg_Str" : "Chr");
                            var actionName = panelName + (hasParameter ? "Arg_Str" : "Chr");
                            return new PluginAction(true, guid, actionName, string.Empty, _mainGroupName + "," + groupName, false, false, this.GetKeyboarShorcut(hasParameter ? panelKey : panelText));
                        }

                        var scriptWithString = GetAction(true);
                        var scriptWithoutString = GetAction(false);

                        toolActions.Add(scriptWithString);
                        toolActions.Add(scriptWithoutString);

                        continue;
                    }
                    else
                    {
                        if (name.StartsWith("Arg_Str"))
                        {
                            continue;
                        }
                        var newKeys = node.InnerText;                      

                        // For an ordinary menu entry, the name serves as both id and display name,
                        // and the node's whole text is the key name.
                        commandActions.Add(new PluginAction(true, name, name, string.Empty, _mainGroupName + "," + groupName, false, false, this.GetKeyboarShorcut(newKeys)));
                    }
                } // Menu

                if (node.Name == "Command")
                {
                    var groupName = "Commands";
                    var name = node.Attributes.GetNamedItem("Name").InnerText;
                    var classId = node.Attributes.GetNamedItem("Class").InnerText;
                    // The ClassID attribute becomes the action id when present, and the name
                    // otherwise. Both actions of a Cmd pair share this id.
                    var id = node.Attributes.GetNamedItem("ClassID")?.InnerText ?? name;
                    // Every Command node must have a first child node, because it is read before
                    // any branch runs.
                    var newKeys = node.ChildNodes[0].InnerText;
                    // For example, the name BrushCmd gives the panel name Brush and the actions
                    // BrushArg_Str and BrushChr.
                    if (name.EndsWith("Cmd"))
                    {
                        var panelName = name.TrimEnd("Cmd".ToCharArray());
                        var panelKey = node.ChildNodes[0].InnerText;
                        var path = "/Key[@Value='Panl']/Data[@Value='" + panelName + "']";
                        var selectNodes = doc.DocumentElement.SelectNodes(path);
                        // Here the lookup uses the first child of the matched node for the Chr
                        // variant, and the Arg_Str variant uses the command's own key: the reverse
                        // of the Menu branch.
                        var commandKey = (selectNodes != null && selectNodes.Count > 0 ? selectNodes.Item(0) : null)?.ChildNodes[0].InnerText;

                        PluginAction GetAction(bool hasParameter)
                        {
                            var displayName = panelName + (hasParameter ? "Arg_Str" : "Chr");
                            return new PluginAction(true, id, displayName, string.Empty, _mainGroupName + "," + groupName, false, false, this.GetKeyboarShorcut(hasParameter ? panelKey : commandKey));
                        }

                        var scriptWithString = GetAction(true);
                        var scriptWithoutString = GetAction(false);

                        toolActions.Add(scriptWithString);
                        toolActions.Add(scriptWithoutString);

                        continue;
                    }

                    if (name.EndsWith("Arg_Str"))
                    {
                        continue;
                    }

                    var keybordShortCut = this.GetKeyboarShorcut(newKeys);

                    commandActions.Add(new PluginAction(true, id, name, string.Empty, _mainGroupName + "," + groupName, false, false, keybordShortCut));
                } // Command
            }

            return groups;
        }

        /// <summary>
        /// For each pair, the first command whose Name equals the old name is removed and a copy is
        /// appended, with the new name as both id and name. Renamed commands therefore move to the
        /// end of the list, and old names that are not found are skipped.
        /// </summary>
        private List<PluginAction> RenameShortcutsCommands(List<PluginAction> commands)
        {
            var toRename = new List<(string, string)>() { 
                ("Levels...", "Adjustment Levels"),
                ("Image Size...", "Image Size"),
                ("Channel Mixer...", "Adjustment Channel Mixer"),
                ("Brightness & Contrast...", "Adjustment Brightness & Contrast"),
                };

            foreach (var items in toRename)
            {
                // DefaultIfEmpty(null) turns an empty list into a single null element, which the
                // null-conditional check in the predicate handles.
                var oldName = commands.DefaultIfEmpty(null).FirstOrDefault(s => s?.Name == items.Item1);
                if (oldName is null) continue;

                commands.Remove(oldName);
                var newAction = new PluginAction(true, items.Item2, items.Item2, oldName.Description, oldName.GroupName, oldName.HasParameter, oldName.HasReset, oldName.KeyboardShortcut);
                commands.Add(newAction);
            }

            return commands;
        }

        /// <summary>
        /// Returns null for null input or for a key name that GetKeyboardKey cannot map, meaning
        /// the action has no shortcut.
        /// </summary>
        private KeyboardShortcut GetKeyboarShorcut(string shortCut)
        {
            if (shortCut is object)
            {
                KeyboardKey key = this.GetKeyboardKey(shortCut);

                if (key is object)
                {
                    return new KeyboardShortcut(key);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a two-key shortcut only when both names map to keys. If either name is null or
        /// unrecognised, the result is null.
        /// </summary>
        private KeyboardShortcut GetKeyboarShorcut(string shortCutPlus, string shortCutMinus)
        {
            KeyboardKey keyPlus;
            if (shortCutPlus is object)
            {
                keyPlus = this.GetKeyboardKey(shortCutPlus);
            }
            else
            {
                keyPlus = null;
            }

            KeyboardKey keyMinus;
            if (shortCutMinus is object)
            {
                keyMinus = this.GetKeyboardKey(shortCutMinus);
            }
            else
            {
                keyMinus = null;
            }

            if (keyPlus is object && keyMinus is object)
            {
                return new KeyboardShortcut(keyPlus, keyMinus);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks the name up through the GetPhotoshopKeyboardKey extension, and logs any name it
        /// cannot map before returning null.
        /// </summary>
        private KeyboardKey GetKeyboardKey(string keyName)
        {
            var photoshopKey = keyName.GetPhotoshopKeyboardKey();
            if (photoshopKey == null)
            {
                Tracer.Error("GetKeyboardKey: Key not supported yet: " + keyName);
                return null;
            }
            return photoshopKey;
        }

        /// <summary>
        /// A history shortcut file in the settings directory is returned whenever it exists.
        /// Otherwise a language folder under the installation's settings path is chosen: the only
        /// folder if there is just one, else the first folder whose name ends with the given
        /// language, else the language as passed. Returns null when the settings folder or the
        /// final file does not exist.
        /// </summary>
        public string GetPath(string language)
        {
            var historicalPath = Path.Combine(this._photoshopApplication.GetSettingsDirectory(), HISTORY_KEY_SHORTCUTS_FILE);
            string path;
            // Both loops run at most once and act as plain checks, since every path through them
            // ends in return or break.
            while (File.Exists(historicalPath))
            {
                return historicalPath;
            }

            string folderPath = Path.Combine(this._photoshopApplication.LatestInstalledVersion.InstallationDirectory, SETTINGS_PATH);
            while (true)
            {
                if (!Directory.Exists(folderPath))
                {
                    return null;
                }

                DirectoryInfo[] directories = new DirectoryInfo(folderPath).GetDirectories();

                if (directories.Length == 1)
                {
                    language = directories[0].Name;
                    break;
                }

                if (!string.IsNullOrEmpty(language))
                {
                    // The comparison is culture-sensitive, and the inner break leaves only the
                    // foreach, so the first matching folder wins.
                    foreach (var s in directories)
                      if (s.Name.EndsWith(language, System.StringComparison.CurrentCulture))
                        {
                            language = s.Name;
                            break;
                        }
                }

                break;
            }

            // The platform decides whether the Mac or the Windows shortcut file name is used in
            // the path below.
            var fileName = Helpers.IsMacintosh() ? MAC_SHORTCUTS_FILE : WIN_SHORTCUTS_FILE;

            path = Path.Combine(this._photoshopApplication.LatestInstalledVersion.InstallationDirectory, SETTINGS_PATH, language, KEYBOARD_SETTINGS_FOLDER, SHORTCUTS_FOLDER, fileName, DEFAULT_SHORTCUTS_FILE);

            if (!File.Exists(path))
            {
                return null;
            }
            
            return path;
        }

        /// <summary>
        /// A null or missing path loads the embedded default file. A load failure is logged, and
        /// a user file that fails to load falls back to the embedded default file.
        /// </summary>
        private static XmlDocument LoadShortcutsXmlDoc(string path)
        {
            var doc = new XmlDocument();

            // File.Exists returns false for a null path, so a null result from GetPath takes this
            // branch.
            if (!File.Exists(path))
            {
                Tracer.Trace("LoadShortcutsXmlDoc: " + path + " do not exists, an default shortcut file will be loaded");

                try
                {
                    doc.LoadXml(EmbeddedResources.ReadTextFile(@"Resources\Shortcut-Files@2022\Mac-Win\Dev-Settings\DevShortcuts.kys"));
                }
                catch (System.Exception ex)
                {
                    Tracer.Error(ex, "Error loading default Shortcut file");
                }
            }
            else
            {
                try
                {
                    doc.Load(path);
                }
                catch (System.Exception ex)
                {
                    Tracer.Error(ex, "Error loading XMl, " + path + ", an default shortcut file will be loaded ");
                    try
                    {
                        // The fallback parses into a new document rather than the one used by the
                        // failed Load.
                        doc = new XmlDocument();
                        doc.LoadXml(EmbeddedResources.ReadTextFile(@"Resources\Shortcut-Files@2022\Mac-Win\Dev-Settings\DevShortcuts.kys"));
                    }
                    catch (System.Exception defaultEx)
                    {
                        Tracer.Error(defaultEx, "Error loading default Shortcut file");
                    }
                }
            }

            // If the embedded file also fails to load, the returned document is empty and has no
            // root element.
            return doc;
        }
    }
}
