/*
 * Builds the menu command list from a dictionary file in two passes over its lines. The first pass
 * collects group display names from six-part $$$/AE/MenuID/ keys. The second pass turns five-part
 * keys ending in Name_Number into commands, keeping only those whose group was found in the first
 * pass, so the passes must run in this order. MenuCommands is replaced only when both passes
 * complete.
 */
using System;
using System.Collections.Generic;

namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// This class works with menu commands dictionary.
    /// </summary>
    public class MenuCommandManager : IMenuCommandManager
    {
        /// <summary>
        /// Stays null until a Load completes; a failed Load keeps the previous array.
        /// </summary>
        public PluginActionParameter[] MenuCommands { get; private set; }

        public void Load(IDictionaryFile dictionaryFile)
        {
            try
            {
                // Read group names (Window, Edit, etc)
                var groupNames = new Dictionary<String, String>();
                dictionaryFile.ReadLines((name, value) =>
                {
                    if (name.StartsWithNoCase("$$$/AE/MenuID/"))
                    {
                        // words[3], the fourth '/'-separated part, is the group key that the
                        // second pass looks up.
                        var words = name.SplitCsv('/');
                        if (6 == words.Length)
                        {
                            // Group names get a "[menu] " prefix; a repeated key keeps its last
                            // value.
                            groupNames[words[3]] = "[menu] " + value;
                        }
                    }
                    return true;
                });
                Tracer.Trace($"{groupNames.Count} group names read");

                // Read menu commands: key is the action value and value is the command name
                var menuCommands = new List<PluginActionParameter>();
                var skippedMenuCommands = 0;
                dictionaryFile.ReadLines((name, value) =>
                {
                    if (name.StartsWithNoCase("$$$/AE/MenuID/"))
                    {
                        // Parse $$$/AE/MenuID/Menu/Window_18005
                        var words = name.SplitCsv('/');
                        // Example: "$$$/AE/MenuID/Menu/Window_18005" has five parts, so words[3]
                        // is "Menu" and words[4] is "Window_18005".
                        if (5 == words.Length)
                        {
                            // Parse Window_18005
                            var parts = words[4].SplitCsv('_');
                            // The numeric part after '_' becomes the action value, here "18005".
                            if (2 == parts.Length)
                            {
                                // Non-numeric suffixes and keys whose group had no six-part entry
                                // are dropped without being counted as skipped.
                                if (Int32.TryParse(parts[1], out var _) && groupNames.ContainsKey(words[3]))
                                {
                                    var actionValue = parts[1];
                                    var groupName = groupNames[words[3]];
                                    // An action value already listed with the same group name,
                                    // compared with EqualsNoCase, is counted as skipped, so the
                                    // first entry wins.
                                    if (menuCommands.Exists(p => p.Value.EqualsNoCase(actionValue) && p.GroupName.EqualsNoCase(groupName)))
                                    {
                                        Tracer.Trace($"Skipped: '{actionValue}', '{value}', '{groupName}'");
                                        skippedMenuCommands++;
                                    }
                                    else
                                    {
                                        menuCommands.Add(new PluginActionParameter(actionValue, value, groupName));
                                    }
                                }
                            }
                        }
                    }
                    return true;
                });
                MenuCommands = menuCommands.ToArray();
                Tracer.Trace($"{MenuCommands.Length} menu commands read, {skippedMenuCommands} menu commands skipped");
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot read menu commands", e);
            }
        }
    }
}
