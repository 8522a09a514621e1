/*
 * Builds the list of Premiere Pro keyboard-shortcut commands as plugin actions. It locates a .kys
 * XML shortcut file by trying the user profile, then the application's language folder, then that
 * folder's default file, and finally an embedded resource chosen by platform. Each command found
 * under a context group becomes a PluginAction with a readable name and a KeyboardShortcut decoded
 * from its key code and modifier flags. Load must be called to fill Shortcuts and
 * ShortcutsActions; until then both are empty arrays.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Zalbevan.Interfaces;
using Zalbevan.PremiereProHelpers;

namespace Zalbevan.Implementations
{
    public class PremiereProShortcutsManager : IPremiereProShortcutsManager
    {
        /// <summary>
        /// Supplies ApplicationDirectory, which is used in the second and third lookup scenarios.
        /// </summary>
        private readonly PremiereProApplication _clientApplication;

        public PluginActionParameter[] ShortcutsActions { get; private set; }
        public PluginAction[] Shortcuts { get; private set; }

        /// <summary>
        /// Both arrays start empty rather than null, so callers that read them before Load can
        /// enumerate without a null check.
        /// </summary>
        public PremiereProShortcutsManager(PremiereProApplication clientApplication)
        {
            _clientApplication = clientApplication;
            this.Shortcuts = new PluginAction[0];
            this.ShortcutsActions = new PluginActionParameter[0];
        }

        /// <summary>
        /// Shortcuts is replaced first because ShortcutsActions is projected from it; each action
        /// keeps the raw command name as its value and prefixes the group with "[Shortcuts] ".
        /// </summary>
        public void Load()
        {
            this.Shortcuts = this.ReadShortcuts();
            this.ShortcutsActions = this.Shortcuts.Select(x => new PluginActionParameter(x.Name, x.DisplayName, "[Shortcuts] " + x.GroupName)).ToArray();
        }

        /// <summary>
        /// Any failure while reading the preferences falls back to the default shortcut file name
        /// rather than propagating.
        /// </summary>
        private String GetShortcutsFileName()
        {
            try
            {
                var pref = PremiereProHelper.GetPreferencesFilePath();
                if (String.IsNullOrEmpty(pref) == false)
                {
                    var preferences = new XmlDocument();
                    preferences.Load(pref);

                    // SelectSingleNode returns null when nothing matches, so if either node is
                    // missing, the chained call throws, and the catch below returns the default
                    // name; FirstChild is the property's text node.
                    var value = preferences.DocumentElement
                        .SelectSingleNode("Preferences[Properties]")
                        .SelectSingleNode("Properties/FE.Prefs.Shortcuts.Filename").FirstChild;
                    if (value != null)
                    {
                        return value.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("Cannot get shortcut file name", ex);
            }

            return "Adobe Premiere Pro Defaults.kys";
        }

        /// <summary>
        /// Never throws: any exception is logged, and the commands collected before it are still
        /// returned, so the result may be partial or empty.
        /// </summary>
        private PluginAction[] ReadShortcuts()
        {
            var result = new List<PluginAction>();

            try
            {
                // Determine shortcuts file
                var language = PremiereProHelper.GetLanguageString();
                var platform = Helpers.IsMacintosh() ? "Mac" : "Win";
                var defaultsFileName = GetShortcutsFileName();
                // Left empty when no profile directory exists; File.Exists returns false for an
                // empty path, so the second scenario then runs.
                var defaultsFilePath = "";

                // 1st Scenario
                // Read custom shortcuts from user profile
                var profileDirectory = PremiereProHelper.GetProfileDirectory();
                if (String.IsNullOrEmpty(profileDirectory) == false)
                {
                    // 'C:\Users\UserName\Documents\Adobe\Premiere Pro\23.0\Profile-UserName\Win'
                    defaultsFilePath = Path.Combine(profileDirectory, platform, defaultsFileName);
                    Tracer.Trace("Shortcut file (1) '" + defaultsFilePath + "'");
                }

                if (File.Exists(defaultsFilePath) == false)
                {
                    // 2nd Scenario
                    // 'C:\Program Files\Adobe â€¦Adobe Premiere Pro 2022\Keyboard Shortcuts\en_US'
                    var defaultsFileDirectory = Path.Combine(_clientApplication.ApplicationDirectory, "Keyboard Shortcuts", language);
                    defaultsFilePath = Path.Combine(defaultsFileDirectory, defaultsFileName);
                    Tracer.Trace("Shortcut file (2) '" + defaultsFilePath + "'");

                    if (File.Exists(defaultsFilePath) == false)
                    {
                        // 3rd Scenario
                        // Read original shortcuts
                        defaultsFilePath = Path.Combine(defaultsFileDirectory, "Adobe Premiere Pro Defaults.kys");
                        Tracer.Trace("Shortcut file (3) '" + defaultsFilePath + "'");
                    }
                }

                var document = new XmlDocument();
                if (File.Exists(defaultsFilePath))
                {
                    // Read from found file
                    Tracer.Trace("Reading from shortcut file");
                    document.Load(defaultsFilePath);
                }
                else
                {
                    // Read from embedded resource file
                    var resourceName = "Zalbevan.Cache.AdobePremiereProDefaults." + platform + ".txt";
                    Tracer.Warning("Shortcut file not found, reading from resource file '" + resourceName + "'");
                    var resourceCode = Assembly.GetExecutingAssembly().ReadTextFile(resourceName);
                    document.LoadXml(resourceCode);
                }

                // Read commands
                var commandNodes = document.SelectNodes("/PremiereData/shortcuts/*");
                if (commandNodes != null)
                {
                    foreach (XmlNode commandNode in commandNodes)
                    {
                        // Go through commands
                        var commandGroup = commandNode.Name;

                        // Check
                        if (commandGroup.StartsWith("context."))
                        {
                            commandGroup = GetDisplayName(commandGroup.Substring(8));
                        }
                        else
                        {
                            // A "platform" element is skipped silently, and any other non-context
                            // group is skipped with a warning.
                            if (commandGroup.EqualsNoCase("platform") == false)
                            {
                                Tracer.Warning("Invalid group name: '" + commandGroup + "'");
                            }

                            continue;
                        }

                        // Get all commands as item.X
                        var itemCountNode = commandNode.SelectSingleNode("itemcount");
                        // A missing itemcount node gives null text, which TryParse rejects, so the
                        // whole group is skipped.
                        if (Int32.TryParse(itemCountNode?.InnerText, out var itemCount) == false)
                        {
                            Tracer.Warning("Invalid item count: '" + itemCountNode?.InnerText + "'");
                            continue;
                        }

                        // Items are read as item.0 through item.(itemCount-1); for example,
                        // itemCount 3 reads item.0, item.1 and item.2.
                        for (var i = 0; i < itemCount; i++)
                        {
                            var itemNode = commandNode.SelectSingleNode(String.Format("item.{0}", i));
                            var commandName = itemNode.GetChildText("commandname");

                            // Get command description
                            var name = commandName;
                            // The prefix and the segment after it are dropped: in "cmd.file.Save"
                            // the next dot is at index 8, so the name becomes "Save"; if there is
                            // no further dot, the whole name is kept.
                            if (name.StartsWithNoCase("cmd.") || name.StartsWithNoCase("uif."))
                            {
                                var pos = name.IndexOf('.', 4);
                                name = pos > 0 ? name.Substring(pos + 1) : name;
                            }
                            var description = GetDisplayName(name);

                            // Get keyboard shortcut
                            var keyboardShortcut = GetKeyboardShortcut(itemNode);
                            // The raw command name is kept as the identifier, so it must match
                            // what the application expects, while the description is only for
                            // display.
                            result.Add(new PluginAction(commandName, description, String.Empty, commandGroup, false, false, false, keyboardShortcut));



                        }
                    }
                }

                // The count is logged only when parsing finishes; after an exception, the warning
                // below is logged instead.
                Tracer.Trace(String.Format("{0} shortcuts were added", result.Count));

            }
            catch (Exception ex)
            {
                Tracer.Warning("Cannot add shortcuts", ex);
            }

            return result.ToArray();

        }

        private String GetDisplayName(String name)
        {
            // 'Group_Sets' -> 'Group Sets'
            name = name.Replace('.', ' ').Replace('_', ' ');

            // 'PF19SetInToOut' -> 'PF19 Set In To Out'
            name = name.SplitWords();

            // Capitalize
            name = name.FirstCharToUpper().Trim();

            return name;
        }

        /// <summary>
        /// Only the low byte of the stored key code is used, and codes listed in the table are
        /// remapped to named keys; all other codes are cast to VirtualKeyCode unchanged.
        /// </summary>
        private KeyboardShortcut GetKeyboardShortcut(XmlNode itemNode)
        {
            // Character code
            var virtualKey = itemNode.GetChildUInt32("virtualkey") & 0xFF;
            // The table is rebuilt on every call; a missing or unparsable virtualkey yields 0,
            // which is not in it and is cast as is.
            var mapCharacterCodeToVirtualKey = new Dictionary<UInt32, VirtualKeyCode>
            {
                { 1, VirtualKeyCode.Space },
                { 2, VirtualKeyCode.Delete },
                { 3, VirtualKeyCode.Tab },
                { 7, VirtualKeyCode.F1 },
                { 11, VirtualKeyCode.F5 },
                { 12, VirtualKeyCode.F6 },
                { 38, VirtualKeyCode.PageUp },
                { 39, VirtualKeyCode.PageDown },
                { 42, VirtualKeyCode.ArrowLeft },
                { 43, VirtualKeyCode.ArrowRight },
                { 44, VirtualKeyCode.OemComma },
                { 45, VirtualKeyCode.OemMinus },
                { 46, VirtualKeyCode.OemPeriod },
                { 47, VirtualKeyCode.Oem2 },
                { 59, VirtualKeyCode.Oem1 },
                { 91, VirtualKeyCode.Oem4 },
                { 92, VirtualKeyCode.Oem5 },
                { 93, VirtualKeyCode.Oem6 },
                { 96, VirtualKeyCode.Oem3 }
            };
            // Example: a stored value of 0x12C masks to 44, which the table turns into OemComma.
            if (mapCharacterCodeToVirtualKey.ContainsKey(virtualKey))
            {
                virtualKey = (UInt32)mapCharacterCodeToVirtualKey[virtualKey];
            }

            var virtualKeyCode = (VirtualKeyCode)virtualKey;

            // Modifier key
            var modifierKey = ModifierKey.None;
            // The local function captures modifierKey, so each call ORs its flag into the same
            // variable.
            void AddModifierKey(String tagName, ModifierKey modifierKeyToAdd)
            {
                if (itemNode.GetChildBoolean(tagName))
                {
                    modifierKey |= modifierKeyToAdd;
                }
            }
            AddModifierKey("modifier.shift", ModifierKey.Shift);
            AddModifierKey("modifier.ctrl", ModifierKey.Control);
            // Shift and Control are read on every platform; alt is read only on Windows, while opt
            // and command are read only on Mac.
            if (Helpers.IsWindows())
            {
                AddModifierKey("modifier.alt", ModifierKey.Alt);
            }

            if (Helpers.IsMacintosh())
            {
                AddModifierKey("modifier.opt", ModifierKey.Alt);
                AddModifierKey("modifier.command", ModifierKey.Meta);
            }

            return new KeyboardShortcut(new KeyboardKey(virtualKeyCode, modifierKey));
        }
    }
}
