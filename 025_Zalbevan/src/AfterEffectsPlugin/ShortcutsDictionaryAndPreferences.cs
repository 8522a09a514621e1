/*
 * Loads the After Effects keyboard shortcut file and turns each usable entry into a KeyboardKey
 * and a PluginActionParameter that callers can list and look up by name.
 * ShortcutCommandManager.Load clears its state, finds the shortcut file through the "Shortcut File
 * Location" entry of the preferences file, and feeds it to a PreferencesFileReader. The reader
 * raises NewGroup and NewEntry events, and the manager's handlers share a captured group label
 * between them. Display names come from a DictionaryFile, which must have Load called first to
 * fill its translations from a quoted name=value .dat file. When the user's shortcut file cannot
 * be read, the same handlers parse an embedded copy instead.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace Zalbevan.AfterEffectsPlugin
{
    using System;
    using System.Linq;
    using System.Collections.Generic;


    /// <summary>
    /// Keeps two views of one load: ShortcutCommands lists every accepted entry in file order, and
    /// _keyboardShortcuts maps each entry's lowercased name to its key. Load rebuilds both, so they
    /// only agree after a Load has finished.
    /// </summary>
    public class ShortcutCommandManager : IShortcutCommandManager
    {
        /// <summary>
        /// Starts as an empty array rather than null, so callers can read Length or enumerate it
        /// before any Load has run.
        /// </summary>
        public PluginActionParameter[] ShortcutCommands { get; private set; } = new PluginActionParameter[0];

        private readonly IConfigurationManager _configurationManager;

        /// <summary>
        /// Keys are "group_entry" names in lowercase, and GetKeyboardKey lowercases its argument,
        /// so lookups ignore case. A name seen twice keeps the key read last.
        /// </summary>
        private readonly Dictionary<string, KeyboardKey> _keyboardShortcuts = new Dictionary<string, KeyboardKey>();

        public ShortcutCommandManager(IConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
        }

        /// <summary>
        /// Any exception raised while finding or parsing the file is logged here and not rethrown,
        /// so callers see no failure, only whatever state was built before it.
        /// </summary>
        public void Load(IDictionaryFile dictionaryFile)
        {
            try
            {
                // Clear previous data
                this.ShortcutCommands = new PluginActionParameter[0];
                // Clearing both collections first keeps a second Load from mixing keys of an older
                // file with the new one.
                this._keyboardShortcuts.Clear();

                // Read the Shortcuts file
                var shortcutsFilePath = this.GetShortcutsFileName();
                // The path may be null when no file was found; ReadShortcutFile then falls back to
                // the embedded resource.
                this.ReadShortcutFile(shortcutsFilePath, dictionaryFile);

                Tracer.Trace($"{this._keyboardShortcuts.Count} shortcuts, {this.ShortcutCommands.Length} action parameters");
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot read shortcut commands", e);
            }
        }

        /// <summary>
        /// Returns null, with a warning, for a null or empty name and for any name not loaded. For
        /// example, "CCompCmd_Save" and "ccompcmd_save" both find the key stored as
        /// "ccompcmd_save".
        /// </summary>
        public KeyboardKey GetKeyboardKey(string shortcutName)
        {
            if (!string.IsNullOrEmpty(shortcutName))
            {
                var shortcutNameLowercase = shortcutName?.ToLower();
                if (this._keyboardShortcuts.ContainsKey(shortcutNameLowercase))
                {
                    return this._keyboardShortcuts[shortcutNameLowercase];
                }
            }

            Tracer.Warning($"Keyboard key not found for '{shortcutName}' shortcut");

            return null;
        }

        #region Private Methods

        /// <summary>
        /// Returns the full path of the shortcut file only when it exists on disk; a missing
        /// settings directory, a missing file or any exception all yield null.
        /// </summary>
        private string GetShortcutsFileName()
        {
            try
            {
                // Read the Shortcut File Location from the Preferences file
                var preferencesFilePath = AfterEffectsHelpers.GetPreferencesFilePath();

                // The default name is used both when there is no preferences file and when
                // GetEntryValue finds no "Shortcut File Location" entry in the "General Section"
                // group, since that method hands back the default in that case.
                var shortcutFileLocation = preferencesFilePath == null
                        ? "After Effects Default.txt"
                        : PreferencesFileReader.GetEntryValue(preferencesFilePath, "General Section", "Shortcut File Location", "After Effects Default.txt");

                Tracer.Trace($"Shortcuts file name: '{shortcutFileLocation}'");

                var settingsDir = AfterEffectsHelpers.GetSettingsDirectory();

                if (settingsDir != null)
                {
                    // Shortcut files are stored in the aeks directory under the settings directory
                    var shortcutsFilePath = Path.Combine(settingsDir, "aeks", shortcutFileLocation);
                    Tracer.Trace($"Shortcuts file path: '{shortcutsFilePath}'");

                    if (File.Exists(shortcutsFilePath))
                    {
                        return shortcutsFilePath;
                    }
                }

                Tracer.Warning("Shortcuts file not found");
            }
            catch (Exception ex)
            {
                Tracer.Error("Shortcuts file not found: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Wires both event handlers before reading, then tries the file and, only if that fails,
        /// the embedded resource. The handlers share the local groupName, and an empty value there
        /// tells NewEntry to skip the current group.
        /// </summary>
        private void ReadShortcutFile(string shortcutsFilePath, IDictionaryFile dictionaryFile)
        {
            var shortcutCommandList = new List<PluginActionParameter>();
            var reader = new PreferencesFileReader();
            // Holds the display label of the current group, not the raw group name from the file.
            var groupName = "";

            // Called whenever a new group has been read
            reader.NewGroup += (s, e) =>
            {
                // Groups with a name of "** header **" and "MacSysShortcutsAlt" or "MacSysShortcutsStd" are not needed
                groupName = IsIgnoredGroup(e.GroupName) ? "" : "[shortcuts] " + this.GetGroupName(e.GroupName);
            };

            // Called whenever a new entry has been read
            reader.NewEntry += (s, e) =>
            {
                // Only load entries relevant for the current group name
                if (string.IsNullOrEmpty(groupName))
                {
                    // Skips entries of ignored groups; entries before any group never reach here
                    // because the reader only raises NewEntry once a group has been seen.
                    return;
                }

                // Get the translation from the dictionary file
                var translation = dictionaryFile.GetDisplayName(e.EntryName);

                // Attempt to parse the entry value into a keyboard key object
                var keyboardKey = this.ParseKeyboardKey(e.EntryValue);
                // An entry whose value cannot be parsed adds neither an action parameter nor a
                // key, so the list and the map stay in step.
                if (keyboardKey == null)
                {
                    return;
                }

                // Construct the name usable to retrieve the shortcut and create an action parameter
                var shortcutName = e.GroupName + "_" + e.EntryName;
                // The name uses the raw group name, not the label: group "CCompCmd" and entry
                // "Save" give "CCompCmd_Save", stored in the map as "ccompcmd_save". Groups that
                // share a label still get distinct names.
                var actionParameter = new PluginActionParameter(shortcutName, translation, groupName);

                // Save the keyboard shortcut and the action parameter
                shortcutCommandList.Add(actionParameter);
                // Assignment by index lets a repeated name replace its earlier key without
                // throwing, while the list keeps an action parameter for each occurrence.
                this._keyboardShortcuts[shortcutName.ToLower()] = keyboardKey;
            };

            if (!string.IsNullOrEmpty(shortcutsFilePath))
            {
                Tracer.Trace($"Reading from file '{shortcutsFilePath}'");
                // ReadFile returns false when the file cannot be opened or parsing throws. Entries
                // gathered before such a failure stay in the list and map, and the resource
                // entries are then added after them.
                if (reader.ReadFile(shortcutsFilePath))
                {
                    this.ShortcutCommands = shortcutCommandList.ToArray();
                    return;
                }
            }

            // If everything above fails, load the file saved inside this plugin
            Tracer.Warning("Reading from resource file");
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Reuses the same reader, so the same handlers and the current groupName apply to the
            // resource as to the file.
            using (var attributeFileStream = assembly.GetManifestResourceStream("Zalbevan.AfterEffectsPlugin.Resources.after_effects_en_shortcuts.txt"))
            {
                if (attributeFileStream == null)
                {
                    Tracer.Warning("Resource file not found");
                }
                else
                {
                    // The result is not checked; ReadStream logs its own errors, and whatever was
                    // gathered up to that point is kept below.
                    reader.ReadStream(attributeFileStream);
                }
            }

            // Assigned even when nothing was read, leaving an empty array.
            this.ShortcutCommands = shortcutCommandList.ToArray();
        }

        /// <summary>
        /// Takes the text inside the first pair of parentheses, splits it with SplitCsv on '+',
        /// treats every part but the last as a modifier and the last as the key. If
        /// "(Ctrl+Shift+S)" yields Ctrl, Shift and S, the result is key S with Ctrl and Shift set.
        /// Returns null for no parentheses, empty parentheses or an unknown key.
        /// </summary>
        private KeyboardKey ParseKeyboardKey(string shortcutString)
        {
            // Option maps to Alt and Cmd to Ctrl, so shortcuts written with either naming give the
            // same modifiers. An unknown modifier returns None, which leaves the OR-ed flags
            // unchanged, so the shortcut is kept without it.
            ModifierKey GetModifierKey(string modifier)
            {
                if (modifier.EqualsNoCase("Alt")) { return ModifierKey.Alt; }
                if (modifier.EqualsNoCase("Option")) { return ModifierKey.Alt; }
                if (modifier.EqualsNoCase("Ctrl")) { return ModifierKey.Ctrl; }
                if (modifier.EqualsNoCase("Shift")) { return ModifierKey.Shift; }
                if (modifier.EqualsNoCase("Cmd")) { return ModifierKey.Ctrl; }
                Tracer.Warning($"Unknown modifier '{modifier}'");
                return ModifierKey.None;
            }

            // Checks run in order and the first match wins. Several names collapse to one code:
            // the Pad digits share the plain digit codes, Enter and Return both give Enter, "="
            // and Plus both give Plus, and PadClear, Delete, FwdDel and Yen all give Delete. An
            // unknown key returns default(VirtualKeyCode), which the caller treats as failure.
            VirtualKeyCode GetVirtualKeyCode(string key)
            {
                if (key.EqualsNoCase("A")) { return VirtualKeyCode.A; }
                if (key.EqualsNoCase("B")) { return VirtualKeyCode.B; }
                if (key.EqualsNoCase("C")) { return VirtualKeyCode.C; }
                if (key.EqualsNoCase("D")) { return VirtualKeyCode.D; }
                if (key.EqualsNoCase("E")) { return VirtualKeyCode.E; }
                if (key.EqualsNoCase("F")) { return VirtualKeyCode.F; }
                if (key.EqualsNoCase("G")) { return VirtualKeyCode.G; }
                if (key.EqualsNoCase("H")) { return VirtualKeyCode.H; }
                if (key.EqualsNoCase("I")) { return VirtualKeyCode.I; }
                if (key.EqualsNoCase("J")) { return VirtualKeyCode.J; }
                if (key.EqualsNoCase("K")) { return VirtualKeyCode.K; }
                if (key.EqualsNoCase("L")) { return VirtualKeyCode.L; }
                if (key.EqualsNoCase("M")) { return VirtualKeyCode.M; }
                if (key.EqualsNoCase("N")) { return VirtualKeyCode.N; }
                if (key.EqualsNoCase("O")) { return VirtualKeyCode.O; }
                if (key.EqualsNoCase("P")) { return VirtualKeyCode.P; }
                if (key.EqualsNoCase("Q")) { return VirtualKeyCode.Q; }
                if (key.EqualsNoCase("R")) { return VirtualKeyCode.R; }
                if (key.EqualsNoCase("S")) { return VirtualKeyCode.S; }
                if (key.EqualsNoCase("T")) { return VirtualKeyCode.T; }
                if (key.EqualsNoCase("U")) { return VirtualKeyCode.U; }
                if (key.EqualsNoCase("V")) { return VirtualKeyCode.V; }
                if (key.EqualsNoCase("W")) { return VirtualKeyCode.W; }
                if (key.EqualsNoCase("X")) { return VirtualKeyCode.X; }
                if (key.EqualsNoCase("Y")) { return VirtualKeyCode.Y; }
                if (key.EqualsNoCase("Z")) { return VirtualKeyCode.Z; }

                if (key.EqualsNoCase("0")) { return VirtualKeyCode.Num0; }
                if (key.EqualsNoCase("1")) { return VirtualKeyCode.Num1; }
                if (key.EqualsNoCase("2")) { return VirtualKeyCode.Num2; }
                if (key.EqualsNoCase("3")) { return VirtualKeyCode.Num3; }
                if (key.EqualsNoCase("4")) { return VirtualKeyCode.Num4; }
                if (key.EqualsNoCase("5")) { return VirtualKeyCode.Num5; }
                if (key.EqualsNoCase("6")) { return VirtualKeyCode.Num6; }
                if (key.EqualsNoCase("7")) { return VirtualKeyCode.Num7; }
                if (key.EqualsNoCase("8")) { return VirtualKeyCode.Num8; }
                if (key.EqualsNoCase("9")) { return VirtualKeyCode.Num9; }

                if (key.EqualsNoCase("F1")) { return VirtualKeyCode.F1; }
                if (key.EqualsNoCase("F2")) { return VirtualKeyCode.F2; }
                if (key.EqualsNoCase("F3")) { return VirtualKeyCode.F3; }
                if (key.EqualsNoCase("F4")) { return VirtualKeyCode.F4; }
                if (key.EqualsNoCase("F5")) { return VirtualKeyCode.F5; }
                if (key.EqualsNoCase("F6")) { return VirtualKeyCode.F6; }
                if (key.EqualsNoCase("F7")) { return VirtualKeyCode.F7; }
                if (key.EqualsNoCase("F8")) { return VirtualKeyCode.F8; }
                if (key.EqualsNoCase("F9")) { return VirtualKeyCode.F9; }
                if (key.EqualsNoCase("F10")) { return VirtualKeyCode.F10; }
                if (key.EqualsNoCase("F11")) { return VirtualKeyCode.F11; }
                if (key.EqualsNoCase("F12")) { return VirtualKeyCode.F12; }

                if (key.EqualsNoCase("Pad0")) { return VirtualKeyCode.Num0; }
                if (key.EqualsNoCase("Pad1")) { return VirtualKeyCode.Num1; }
                if (key.EqualsNoCase("Pad2")) { return VirtualKeyCode.Num2; }
                if (key.EqualsNoCase("Pad3")) { return VirtualKeyCode.Num3; }
                if (key.EqualsNoCase("Pad4")) { return VirtualKeyCode.Num4; }
                if (key.EqualsNoCase("Pad5")) { return VirtualKeyCode.Num5; }
                if (key.EqualsNoCase("Pad6")) { return VirtualKeyCode.Num6; }
                if (key.EqualsNoCase("Pad7")) { return VirtualKeyCode.Num7; }
                if (key.EqualsNoCase("Pad8")) { return VirtualKeyCode.Num8; }
                if (key.EqualsNoCase("Pad9")) { return VirtualKeyCode.Num9; }

                if (key.EqualsNoCase("PadMultiply")) { return VirtualKeyCode.Multiply; }
                if (key.EqualsNoCase("PadDecimal")) { return VirtualKeyCode.Period; }
                if (key.EqualsNoCase("PadClear")) { return VirtualKeyCode.Delete; }
                if (key.EqualsNoCase("PadMinus")) { return VirtualKeyCode.Minus; }
                if (key.EqualsNoCase("PadPlus")) { return VirtualKeyCode.Plus; }
                if (key.EqualsNoCase("PadSlash")) { return VirtualKeyCode.ForwardSlash; }

                if (key.EqualsNoCase("Space")) { return VirtualKeyCode.Space; }
                if (key.EqualsNoCase("Comma")) { return VirtualKeyCode.Comma; }
                if (key.EqualsNoCase("Enter")) { return VirtualKeyCode.Enter; }
                if (key.EqualsNoCase("Return")) { return VirtualKeyCode.Enter; }

                if (key.EqualsNoCase("Esc")) { return VirtualKeyCode.Escape; }
                if (key.EqualsNoCase("Tab")) { return VirtualKeyCode.Tab; }

                if (key.EqualsNoCase(".")) { return VirtualKeyCode.Period; }
                if (key.EqualsNoCase("`")) { return VirtualKeyCode.Tilde; }
                if (key.EqualsNoCase("Backslash")) { return VirtualKeyCode.Backslash; }

                if (key.EqualsNoCase("HOME")) { return VirtualKeyCode.Home; }
                if (key.EqualsNoCase("Delete")) { return VirtualKeyCode.Delete; }
                if (key.EqualsNoCase("END")) { return VirtualKeyCode.End; }
                if (key.EqualsNoCase("HELP")) { return VirtualKeyCode.Help; }

                if (key.EqualsNoCase("DownArrow")) { return VirtualKeyCode.Down; }
                if (key.EqualsNoCase("UpArrow")) { return VirtualKeyCode.Up; }
                if (key.EqualsNoCase("LeftArrow")) { return VirtualKeyCode.Left; }
                if (key.EqualsNoCase("RightArrow")) { return VirtualKeyCode.Right; }

                if (key.EqualsNoCase("PageUP")) { return VirtualKeyCode.PageUp; }
                if (key.EqualsNoCase("PageDOWN")) { return VirtualKeyCode.PageDown; }

                if (key.EqualsNoCase(";")) { return VirtualKeyCode.Semicolon; }

                if (key.EqualsNoCase("Plus")) { return VirtualKeyCode.Plus; }
                if (key.EqualsNoCase("-")) { return VirtualKeyCode.Minus; }
                if (key.EqualsNoCase("=")) { return VirtualKeyCode.Plus; }

                if (key.EqualsNoCase("[")) { return VirtualKeyCode.OpenBracket; }
                if (key.EqualsNoCase("]")) { return VirtualKeyCode.CloseBracket; }

                if (key.EqualsNoCase("SingleQuote")) { return VirtualKeyCode.Quote; }

                if (key.EqualsNoCase("/")) { return VirtualKeyCode.ForwardSlash; }

                if (key.EqualsNoCase("FwdDel")) { return VirtualKeyCode.Delete; }
                if (key.EqualsNoCase("Yen")) { return VirtualKeyCode.Delete; }

                Tracer.Warning($"Unknown key '{key}'");
                return default(VirtualKeyCode);
            }

            // The lazy match stops at the first ')', so "(A)(B)" yields "A" and anything after it
            // is ignored.
            var match = System.Text.RegularExpressions.Regex.Match(shortcutString, @"\((.*?)\)");
            if (!match.Success || match.Groups.Count != 2)
            {
                Tracer.Warning($"Invalid shortcut string: '{shortcutString}'");
                return null;
            }

            var groupValue = match.Groups[1].Value;
            // Empty parentheses "()" skip parsing and fall through to return null.
            if (groupValue.Length > 0)
            {
                var keyParts = groupValue.SplitCsv('+');

                var modifierKeys = ModifierKey.None;

                // The bound Length - 1 leaves out the last part; a single part such as "S" means
                // no modifiers.
                for (var i = 0; i < keyParts.Length - 1; i++)
                {
                    modifierKeys |= GetModifierKey(keyParts[i]);
                }

                var virtualKeyCode = GetVirtualKeyCode(keyParts[keyParts.Length - 1]);

                // One unknown key rejects the whole shortcut, even when all its modifiers were
                // recognised.
                if (virtualKeyCode == default(VirtualKeyCode))
                {
                    return null;
                }

                return new KeyboardKey(virtualKeyCode, modifierKeys);
            }

            return null;
        }

        /// <summary>
        /// Maps raw group names from the shortcut file to readable labels, returning an empty
        /// string with a warning for any name not listed. Two names map to "Layer Panel" and two to
        /// "Render Queue Panel", so labels are not unique.
        /// </summary>
        public string GetGroupName(string groupName)
        {
            if (groupName.EqualsNoCase("AE_TopLevelWindow")) { return "Application/Window"; }
            if (groupName.EqualsNoCase("CCompCloneCmd")) { return "Clone Tool Presets"; }
            if (groupName.EqualsNoCase("CCompCmd")) { return "Timeline Layers"; }
            if (groupName.EqualsNoCase("CCompCompCmd")) { return "Timeline Layer Properties"; }
            if (groupName.EqualsNoCase("CCompMarkerCmd")) { return "Markers"; }
            if (groupName.EqualsNoCase("CCompPaintCmd")) { return "Paint Panel"; }
            if (groupName.EqualsNoCase("CCompTime")) { return "Time"; }
            if (groupName.EqualsNoCase("CDirItemTabPanelTime")) { return "Preview Panel"; }
            if (groupName.EqualsNoCase("CDirTabPanel")) { return "Viewer Panel"; }
            if (groupName.EqualsNoCase("CEggApp")) { return "Previewing"; }
            if (groupName.EqualsNoCase("CEggAppTool")) { return "Tools"; }
            if (groupName.EqualsNoCase("CItem")) { return "Composition Panel/Views"; }
            if (groupName.EqualsNoCase("COutline")) { return "Property Groups And Properties"; }
            if (groupName.EqualsNoCase("CPanoECOutline")) { return "Effects Control Panel"; }
            if (groupName.EqualsNoCase("CPanoProjFootage")) { return "Footage Panel"; }
            if (groupName.EqualsNoCase("CPanoProjItem")) { return "Composition Panel/Zoom/Masks"; }
            if (groupName.EqualsNoCase("CPanoProjLayer")) { return "Layer Panel"; }
            if (groupName.EqualsNoCase("CPanoProjLayerPano")) { return "Layer Panel"; }
            if (groupName.EqualsNoCase("CPanoProjLayerPanoMask")) { return "Layer Panel Magnification"; }
            if (groupName.EqualsNoCase("CPanoRender")) { return "Render Queue Panel"; }
            if (groupName.EqualsNoCase("CSwitchboard")) { return "Application"; }
            if (groupName.EqualsNoCase("CSwitchboardModal")) { return "Application/Edit"; }
            if (groupName.EqualsNoCase("CTopic")) { return "Layer Properties"; }
            if (groupName.EqualsNoCase("CameraToolUI")) { return "Application/View"; }
            if (groupName.EqualsNoCase("FloPano")) { return "Flowchart Panel"; }
            if (groupName.EqualsNoCase("POutlinePano")) { return "Project Panel"; }
            if (groupName.EqualsNoCase("RQOutlinePano")) { return "Render Queue Panel"; }
            if (groupName.EqualsNoCase("TLOutlinePano")) { return "Timeline Navigation"; }
            if (groupName.EqualsNoCase("TextLayerUI")) { return "Text Layer"; }
            if (groupName.EqualsNoCase("Tracker")) { return "Motion Tracker"; }
            Tracer.Warning($"Unknown group name '{groupName}'");
            return "";
        }

        /// <summary>
        /// Lists the groups whose entries ReadShortcutFile drops entirely; the manager's NewGroup
        /// handler marks them with an empty label.
        /// </summary>
        internal static bool IsIgnoredGroup(string groupNameToCheck)
        {
            return groupNameToCheck.EqualsNoCase("** header **")
                || groupNameToCheck.EqualsNoCase("MacSysShortcutsAlt")
                || groupNameToCheck.EqualsNoCase("MacSysShortcutsStd");
        }

        #endregion
    }

    /// <summary>
    /// Loads display names for command ids from a dictionary file in the given language, or from an
    /// embedded English copy. The opened stream is kept until Dispose or the next Load, so
    /// ReadLines can pass over it again later.
    /// </summary>
    public class DictionaryFile : IDictionaryFile, IDisposable
    {
        #region Public Methods

        public void Load(string language)
        {
            // A second Load disposes the earlier stream before opening a new one, so only one
            // stream is held at a time.
            if (_stream != null)
            {
                Tracer.Warning("Stream already open");
                this._stream.Dispose();
            }

            // Open the stream to the file
            this._stream = GetStream(language);

            // Load the translations from the file
            LoadTranslations();
        }

        /// <summary>
        /// Ids missing from the translations, including every id before Load has run, get a
        /// reformatted form of the id itself instead of a translation.
        /// </summary>
        public string GetDisplayName(string commandId)
        {
            if (!this._translations.ContainsKey(commandId))
            {
                return MakeNameBetter(commandId);
            }

            return this._translations[commandId].DisplayName;
        }

        /// <summary>
        /// Returns an empty string for unknown ids rather than reformatting them as GetDisplayName
        /// does.
        /// </summary>
        public string GetGroupName(string commandId)
        {
            if (!_translations.ContainsKey(commandId))
            {
                return "";
            }

            return this._translations[commandId].GroupName;
        }

        /// <summary>
        /// Rewinds and rereads the open stream on each call, so several passes are possible; the
        /// callback returns false to stop early.
        /// </summary>
        public void ReadLines(Func<string, string, bool> lineAction)
        {
            if (_stream == null)
            {
                Tracer.Error("Stream not open");
                return;
            }

            ReadLines(this._stream, lineAction);
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Keyed by the last segment of the dictionary name, so an id that appears under two groups
        /// keeps the entry read last.
        /// </summary>
        private Dictionary<string, Translation> _translations = new Dictionary<string, Translation>();

        private Stream _stream;
        private bool _disposed;

        private class Translation
        {
            public string DisplayName { get; set; }
            public string GroupName { get; set; }
        }

        private void LoadTranslations()
        {
            if (_stream == null)
            {
                Tracer.Error("Stream not open");
                return;
            }

            this._translations.Clear();

            // Parse the dictionary file for translations
            this.ReadLines((name, value) =>
            {
                // A name such as "$$$/AE/KB/S/Grp/Cmd" splits into 6 parts: the group is part 4
                // and the id is the last part. With 7 parts, part 5 is appended as a subgroup,
                // giving "Grp/Sub". Other lengths are skipped.
                if (name.StartsWithNoCase("$$$/AE/KB/S/"))
                {
                    var nameSplit = name.SplitCsv('/');
                    if (nameSplit.Length == 6 || nameSplit.Length == 7)
                    {
                        var groupName = MakeNameBetter(nameSplit[4]);

                        if (nameSplit.Length == 7)
                        {
                            groupName = groupName + "/" + MakeNameBetter(nameSplit[5]);
                        }

                        // Use last index for the command id
                        this._translations[nameSplit[nameSplit.Length - 1]] = new Translation
                        {
                            DisplayName = value,
                            GroupName = groupName,
                        };
                    }
                }
                // Returning true keeps ReadLines going to the end of the file.
                return true;
            });

            Tracer.Trace($"{this._translations.Count} translations read");
        }

        /// <summary>
        /// Tries &lt;application
        /// directory&gt;/Dictionaries/&lt;language&gt;/after_effects_&lt;language&gt;.dat first, so
        /// language "en_US" gives Dictionaries/en_US/after_effects_en_US.dat, then the embedded
        /// English resource for any language. The final throw is reached only when both attempts
        /// raise exceptions.
        /// </summary>
        private Stream GetStream(string language)
        {
            // Attempt to read directly from the dictionary file
            try
            {
                var dictionaryFilePath = Path.Combine(AfterEffectsHelpers.GetApplicationDirectory(AfterEffectsVersion.None), "Dictionaries", language, "after_effects_" + language + ".dat");
                Tracer.Trace($"Dictionary file: '{dictionaryFilePath}'");

                if (File.Exists(dictionaryFilePath))
                {
                    // A FileStream can seek, which ReadLines needs to rewind before every pass.
                    return new FileStream(dictionaryFilePath, FileMode.Open, FileAccess.Read);
                }

                Tracer.Trace("Dictionary file not found");
            }
            catch (Exception e)
            {
                Tracer.Warning("Cannot read dictionary file", e);
            }

            // Attempt to read from the plugin resource file (en only)
            try
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalbevan.AfterEffectsPlugin.Resources.after_effects_en_US.dat");
            }
            catch (Exception e)
            {
                Tracer.Warning("Cannot read dictionary resource", e);
            }

            throw new Exception("Dictionary not found");
        }

        /// <summary>
        /// Parses lines of the form "name = value" wrapped in double quotes, hands each trimmed
        /// pair to lineAction and counts the valid lines. The StreamReader is created with
        /// leaveOpen set, so disposing it here does not close the shared stream that later passes
        /// reuse.
        /// </summary>
        private void ReadLines(Stream stream, Func<string, string, bool> lineAction)
        {
            var linesRead = 0;
            // Seek to the start of the file
            stream.Seek(0, SeekOrigin.Begin);

            using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8, true, 65536, true))
            {
                var line = "";
                while ((line = reader.ReadLine()) != null)
                {
                    // Expect a line outlined with ""
                    if (line.Length < 2 || !(line.StartsWith("\"") && line.EndsWith("\"")))
                    {
                        Tracer.Warning($"Invalid line: '{line}'");
                        continue;
                    }

                    line = line.Substring(1, line.Length - 2);

                    // Find the location of "=" char in the line
                    var equalsCharPos = line.IndexOf('=');
                    // A result of -1 means no '=', and 0 means an empty name; both skip the line.
                    // Only the first '=' splits, so the value may itself contain '='.
                    if (equalsCharPos <= 0)
                    {
                        Tracer.Warning($"Invalid line: '{line}'");
                        continue;
                    }

                    var entryName = line.Substring(0, equalsCharPos).Trim();
                    var entryValue = line.Substring(equalsCharPos + 1).Trim();

                    // Remove some irregularities
                    entryValue = entryValue.Replace("&", "");
                    entryValue = entryValue.TrimEnd(new[] { '.', '\"', ':' });

                    // Counts only lines that reached the callback, not skipped ones.
                    linesRead++;

                    // A false result stops the pass; lines after it are not read.
                    if (!lineAction(entryName, entryValue))
                    {
                        Tracer.Trace("Reading interrupted");
                        break;
                    }
                }

                Tracer.Trace($"{linesRead} lines read");
            }
        }

        /// <summary>
        /// Composes the SplitWords and FirstCharToUpper helpers and trims the result; used for
        /// group names and for ids with no translation.
        /// </summary>
        private string MakeNameBetter(string name)
        {
            return name.SplitWords().FirstCharToUpper().Trim();
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing, and only a call with disposing set
        /// releases the stream.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (this._stream != null)
                    {
                        this._stream.Dispose();
                        this._stream = null;
                    }
                }

                _disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// After this, _stream is null, so ReadLines logs "Stream not open" and returns without
        /// calling the callback.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}

namespace Zalbevan.AfterEffectsPlugin
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Text.RegularExpressions;


    /// <summary>
    /// Reads the bracketed-group, name=value text format line by line and reports each group and
    /// entry through events instead of building a structure. A handler can set Cancel to stop
    /// reading, which makes the read methods return false.
    /// </summary>
    public class PreferencesFileReader
    {
        /// <summary>
        /// Deriving from CancelEventArgs gives handlers the Cancel flag that ReadStream checks
        /// after raising each event.
        /// </summary>
        public class NewGroupEventArgs : System.ComponentModel.CancelEventArgs
        {
            public string GroupName { get; }

            public NewGroupEventArgs(string groupName)
            {
                this.Cancel = false;
                this.GroupName = groupName;
            }
        }

        /// <summary>
        /// Carries the name of the group the entry was read under, so NewEntry handlers need not
        /// track groups themselves.
        /// </summary>
        public class NewEntryEventArgs : NewGroupEventArgs
        {
            public string EntryName { get; }
            public string EntryValue { get; }

            public NewEntryEventArgs(string groupName, string entryName, string entryValue)
                : base(groupName)
            {
                this.EntryName = entryName;
                this.EntryValue = entryValue;
            }
        }

        #region Public Methods

        public event EventHandler<NewGroupEventArgs> NewGroup;
        public event EventHandler<NewEntryEventArgs> NewEntry;

        /// <summary>
        /// Returns false, with a logged error, when the file cannot be opened; otherwise returns
        /// what ReadStream returns.
        /// </summary>
        public bool ReadFile(string filePath)
        {
            try
            {
                using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    return this.ReadStream(fileStream);
                }
            }
            catch (Exception e)
            {
                Tracer.Error("Error reading file", e);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the whole stream was read with no handler cancelling and nothing
        /// throwing. Disposing the StreamReader also closes the stream passed in.
        /// </summary>
        public bool ReadStream(System.IO.Stream stream)
        {
            try
            {
                using (var reader = new System.IO.StreamReader(stream))
                {
                    var line = "";
                    var lineContinues = false;
                    var linePart = "";
                    var groupName = "";

                    // Read the shortcut file, and fire some events when a group or entry has been read
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Trimming first lets indented comments, groups and entries be recognised
                        // the same as unindented ones.
                        line = line.Trim();

                        // Skip comments and empty lines
                        if (line.StartsWith("#") || string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        if (line.StartsWith("["))
                        {
                            // Parse "shortcut group" line
                            // E.g: ["AE_TopLevelWindow"]
                            var matchGroup = System.Text.RegularExpressions.Regex.Match(line, @"\[\""(.+?)\""\]");
                            if (!matchGroup.Success || matchGroup.Groups.Count != 2)
                            {
                                Tracer.Trace($"Invalid group line: '{line}'");
                                continue;
                            }

                            // Save the group name for later
                            groupName = matchGroup.Groups[1].Value;

                            // The group name should be recognized by the encapsulating class
                            if (NewGroup != null)
                            {
                                var eventArgs = new NewGroupEventArgs(groupName);
                                NewGroup(this, eventArgs);
                                if (eventArgs.Cancel)
                                {
                                    return false;
                                }
                            }
                        }
                        else if (line.EndsWith("\\"))
                        {
                            // Handle multi line entries
                            lineContinues = true;
                            // A trailing backslash is dropped and the text is kept until a line
                            // without one arrives; the parts are joined with no separator. Because
                            // each line is trimmed first, a continuation line's leading spaces are
                            // lost, and text still pending at the end of the stream is discarded.
                            linePart += line.Substring(0, line.Length - 1);
                        }
                        else
                        {
                            // Parse "shortcut entry" line
                            if (lineContinues)
                            {
                                line = linePart + line;
                                lineContinues = false;
                                linePart = "";
                            }

                            // Expect a non-empty groupName
                            if (!string.IsNullOrEmpty(groupName))
                            {
                                // Parse a shortcut line
                                var equalsCharPos = line.IndexOf('=');
                                // As with the dictionary format, -1 means no '=' and 0 an empty
                                // name; both skip the line.
                                if (equalsCharPos <= 0)
                                {
                                    Tracer.Trace($"Invalid entry line: '{line}'");
                                    continue;
                                }

                                var entryName = line.Substring(0, equalsCharPos).Trim();
                                var entryValue = line.Substring(equalsCharPos + 1).Trim();

                                // Quotes are removed after the whitespace trim, so "Save" =
                                // "(Ctrl+S)" gives name Save and value (Ctrl+S); spaces inside the
                                // quotes stay.
                                entryName = entryName.Trim(new[] { '"' });
                                entryValue = entryValue.Trim(new[] { '"' });

                                if (NewEntry != null)
                                {
                                    var eventArgs = new NewEntryEventArgs(groupName, entryName, entryValue);
                                    NewEntry(this, eventArgs);
                                    if (eventArgs.Cancel)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions thrown by event handlers also end up here, so a handler's error stops
                // the read and returns false.
                Tracer.Trace("Error parsing file", exception);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the value of the first entry whose group and name both match, or defaultValue
        /// when none matches or the file cannot be read. The handler cancels on the first match, so
        /// later duplicates are never seen.
        /// </summary>
        public static string GetEntryValue(string fileName, string groupName, string entryName, string defaultValue)
        {
            string entryValue = defaultValue;

            var reader = new PreferencesFileReader();
            reader.NewEntry += (s, e) =>
            {
                if (e.GroupName.EqualsNoCase(groupName) && e.EntryName.EqualsNoCase(entryName))
                {
                    entryValue = e.EntryValue;
                    e.Cancel = true;
                }
            };

            // Its false result from cancelling is expected and ignored; the captured entryValue
            // holds the answer.
            reader.ReadFile(fileName);

            return entryValue;
        }

        #endregion
    }
}
