/*
 * Finds Photoshop's keyboard-shortcut XML file, trying the user's settings file first and then the
 * locale default, and converts its entries into two PluginAction lists. The first list gets single
 * commands and plain tools; the second gets paired Increase/Decrease actions. ReadShortcutActions
 * first checks that the text parses far enough to reach the root tag, and ReadCommandsAndTools
 * then loads the file again as an XmlDocument and walks its top-level elements. Shortcut text that
 * does not parse still produces an action, with a null shortcut. A missing file or malformed XML
 * is logged through Tracer and yields empty lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Zalbevan
{
    // read shortcut commands redirecting actions to Photoshop plugin

    public class PhotoshopShortcutReader
    {
        private string _mainGroupName = "Shortcuts";
        /// <summary>
        /// This is evaluated on every access, so each use inside GetPath queries the installed
        /// version again.
        /// </summary>
        PhotoshopHelpers.PhothoshopVersion Version => PhotoshopHelpers.WhichVersionIsInstalled();

        /// <summary>
        /// Item1 holds single commands and tools, and Item2 holds Increase/Decrease pairs. The
        /// lists are created empty and filled in place, so an early return hands back empty lists.
        /// </summary>
        public Tuple<List<PluginAction>, List<PluginAction>> ReadShortcutActions()
        {
            var commandActions = new List<PluginAction>();
            var toolsActions = new List<PluginAction>();

            var all = new Tuple<List<PluginAction>, List<PluginAction>>(commandActions, toolsActions);

            // Passing a null language lets GetPath fall back to the only installed locale when the
            // user settings file is absent.
            var path = GetPath(null);
            if (String.IsNullOrEmpty(path))
            {
                Tracer.Error($"file '{path}' does not exist");
                return all;
            }

            // verify version
            var text = File.ReadAllText(path);
            try
            {
                // Only the presence of the root element is checked here, and the returned version
                // attribute is discarded. Malformed XML raises XmlException, which ends the read
                // with empty lists.
                ReadVersion(text);
            }
            catch (XmlException e)
            {
                Tracer.Error($"file '{path}' loading failed: {e}");
                return all;
            }

            // The file is parsed a second time from its path, independently of the text read
            // above.
            var data = ReadCommandsAndTools(path);
            commandActions.AddRange(data.Item1);
            toolsActions.AddRange(data.Item2);

            return all;
        }

        private string ReadVersion(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                if (!reader.ReadToFollowing("photoshop-keyboard-shortcuts"))
                {
                    throw new InvalidOperationException("'photoshop-keyboard-shortcuts' tag not found");
                }

                // Returns null when the root tag has no version attribute.
                return reader.GetAttribute("version");
            }
        }

        private Tuple<List<PluginAction>, List<PluginAction>> ReadCommandsAndTools(string path)
        {
            var commandActions = new List<PluginAction>();
            var toolsActions = new List<PluginAction>();

            var all = new Tuple<List<PluginAction>, List<PluginAction>>(commandActions, toolsActions);

            var doc = new XmlDocument();

            if (!File.Exists(path))
            {
                Tracer.Error($"file '{path}' does not exist");
                return all;
            }

            try
            {
                doc.Load(path);
            }
            catch (Exception e)
            {
                Tracer.Error($"file '{path}' loading failed: ${e}");
                return all;
            }

            // Only direct children of the root element are visited; elements other than tool and
            // command are ignored.
            foreach (XmlNode node in doc.DocumentElement)
            {
                if (node.Name == "tool")
                {
                    var groupName = "Tools";
                    var name = node.Attributes.GetNamedItem("name").InnerText;

                    // Each Decrease entry drives its pair and looks up the matching Increase entry
                    // by name. Increase entries are skipped below, so each pair is added only
                    // once.
                    if (name.StartsWith("Decrease"))
                    {
                        // TrimStart removes every leading character that appears in the set of
                        // characters of 'Decrease ', rather than the exact prefix; for example,
                        // 'Decrease Brush Size' becomes 'Brush Size'.
                        var baseName = name.TrimStart("Decrease ".ToCharArray()); ;

                        var sourcePlus = node.InnerText;

                        var sourceMinusPath = $"tool[@name='Increase {baseName}']";
                        var sourceMinusList = doc.DocumentElement.SelectNodes(sourceMinusPath);
                        string sourceMinus = sourceMinusList != null && sourceMinusList.Count > 0 ? sourceMinusList.Item(0).InnerText : null;

                        // The Increase node's text (held in sourceMinus) becomes the plus
                        // shortcut, and the Decrease node's own text becomes the minus shortcut;
                        // if there is no Increase node, the plus shortcut is null.
                        var shortCutPlus = GetKeyboarShorcut(sourceMinus);
                        var shortCutMinus = GetKeyboarShorcut(sourcePlus);

                        // Spaces are removed only for the identifier. For example, 'Brush Size'
                        // gives the id 'BrushSizeIncrease', while the display name keeps the space
                        // as 'Brush SizeIncrease'.
                        var baseNameNormalized = baseName.Replace(" ", string.Empty);

                        var plus = new PluginAction($"{baseNameNormalized}Increase", $"{baseName}Increase", "", $"{_mainGroupName} {groupName}", false, false, false, shortCutPlus);
                        var minus = new PluginAction($"{baseNameNormalized}Decrease", $"{baseName}Decrease", "", $"{_mainGroupName} {groupName}", false, false, false, shortCutMinus);

                        toolsActions.Add(plus);
                        toolsActions.Add(minus);
                    }
                    else if(!name.StartsWith("Increase"))
                    {
                        var source = node.InnerText;
                        var shortCut = GetKeyboarShorcut(source);
                        commandActions.Add(new PluginAction(name, name, "", $"{_mainGroupName} {groupName}", false, false, false, shortCut));
                    }
                }
                else if (node.Name == "command")
                {
                    var groupName = "Commands";
                    var name = node.Attributes.GetNamedItem("name").InnerText;
                    var kind = node.Attributes.GetNamedItem("kind").InnerText;
                    // The id falls back to the name when the command has no id attribute.
                    var id = node.Attributes.GetNamedItem("id")?.InnerText ?? name;

                    // The shortcut text is taken from the first child node rather than from the
                    // element itself.
                    var source = node.ChildNodes[0].InnerText;

                    // An ' In'/' Out' command pair becomes one Increase action and one Decrease
                    // action in the tools list. For example, 'Zoom In' gives baseName 'Zoom' and
                    // looks up 'Zoom Out'; the ' Out' entry is skipped below so it is not added a
                    // second time.
                    if (name.EndsWith(" In"))
                    {
                        var baseName = name.Substring(0, name.Length - " In".Length);

                        var sourcePlus = node.ChildNodes[0].InnerText;

                        var sourceMinusPath = $"command[@name='{baseName} Out']";
                        var sourceMinusList = doc.DocumentElement.SelectNodes(sourceMinusPath);
                        string sourceMinus = sourceMinusList != null && sourceMinusList.Count > 0 ? sourceMinusList.Item(0).ChildNodes[0].InnerText : null;

                        var shortCutPlus = GetKeyboarShorcut(sourcePlus);
                        var shortCutMinus = GetKeyboarShorcut(sourceMinus);

                        // Both actions share the id of the ' In' command; only their display names
                        // differ.
                        var plus = new PluginAction(id, $"{baseName}Increase", "", $"{_mainGroupName} {groupName}", false, false, false, shortCutPlus);
                        var minus = new PluginAction(id, $"{baseName}Decrease", "", $"{_mainGroupName} {groupName}", false, false, false, shortCutMinus);

                        toolsActions.Add(plus);
                        toolsActions.Add(minus);
                    }
                    else if (!name.EndsWith(" Out"))
                    {
                        var shortCut = GetKeyboarShorcut(source);
                        commandActions.Add(new PluginAction(id, name, "", $"{_mainGroupName} {groupName}", false, false, false, shortCut));
                    }
                }
            }

            return all;
        }

        /// <summary>
        /// Returns null for null or unparseable text; unparseable text is logged by GetKeyboardKey.
        /// </summary>
        private KeyboardShortcut GetKeyboarShorcut(string shortCut)
        {
            var key = shortCut == null ? null : GetKeyboardKey(shortCut);
            if (key != null)
            {
                return new KeyboardShortcut(key);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a two-key shortcut only when both texts parse; if either one is null or invalid,
        /// the result is null.
        /// </summary>
        private KeyboardShortcut GetKeyboarShorcut(string shortCutPlus, string shortCutMinus)
        {
            var keyPlus = shortCutPlus == null ? null : GetKeyboardKey(shortCutPlus);
            var keyMinus = shortCutMinus == null ? null : GetKeyboardKey(shortCutMinus);

            if (keyPlus != null && keyMinus != null)
            {
                return new KeyboardShortcut(keyPlus, keyMinus);
            }
            else
            {
                return null;
            }
        }

        private KeyboardKey GetKeyboardKey(string keyName)
        {
            var key = keyName.GetPhotoshopKeyboardKey();
            if (key == null)
            {
                Tracer.Error($"'{keyName}' is not a valid key");
                return null;
            }

            return key;
        }

        /// <summary>
        /// Path to the shortcuts file defined in Photoshop
        /// </summary>
        /// <param name="language">Specified language, null means any</param>
        /// <returns>path to the file, null if does not exist</returns>
        public string GetPath(string language)
        {
            // Priority #1: User-specific settings
            string path = Path.Combine(PhotoshopHelpers.GetSettingsDirectory(Version), "Keyboard Shortcuts.psp");

            // The user settings file takes priority whatever language is requested.
            if (File.Exists(path))
            {
                return path;
            }

            // If language is null, just get the first defined language
            if (string.IsNullOrEmpty(language))
            {
                var localesPath = Path.Combine(PhotoshopHelpers.GetApplicationDirectory(Version), "Locales");

                if (Directory.Exists(localesPath))
                {
                    var dir = new DirectoryInfo(localesPath);
                    var dirs = dir.GetDirectories();

                    // With zero locale folders, or with several, no default can be picked, so a
                    // warning is logged and null is returned.
                    if (dirs.Length != 1)
                    {
                        Tracer.Warning($"{dirs.Length} locales found");
                        return null;
                    }

                    language = dirs[0].Name;
                }
                else
                {
                    return null;
                }
            }

            // Selects the platform subfolder inside the locale's Shortcuts folder.
            var macOrWin = Helpers.IsMacintosh() ? "Mac" : "Win";

            // Priority #2: Default settings
            path = Path.Combine(PhotoshopHelpers.GetApplicationDirectory(Version), "Locales", language, "Support Files", "Shortcuts", macOrWin, "Default Keyboard Shortcuts.kys");

            if (File.Exists(path))
            {
                return path;
            }

            return null;
        }
    }
}
