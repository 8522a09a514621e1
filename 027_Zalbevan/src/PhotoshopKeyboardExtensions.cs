/*
 * Turns Photoshop shortcut text such as 'Shift+F3' into a KeyboardKey. Every '+'-separated part
 * except the last must name a modifier, and those modifiers are OR-ed together; the last part
 * names the key itself. A key name longer than one character is looked up by name and then given
 * the modifiers, while a single character is upper-cased and passed along with them. Empty text or
 * an unknown modifier yields null.
 */
using System.Collections.Generic;

namespace Zalbevan
{
    public static class PhotoshopKeyboardExtensions
    {
        /// <summary>
        /// 'Ctrl' and 'Control' both map to Control, and 'Opt' and 'Alt' both map to Alt; lookups
        /// are case-sensitive because the dictionary uses the default string comparer.
        /// </summary>
        private static readonly Dictionary<string, ModifierKey> _modifierKeys = new Dictionary<string, ModifierKey>
        {
            { "None", ModifierKey.None },
            { "Ctrl", ModifierKey.Control },
            { "Control", ModifierKey.Control },
            { "Cmd", ModifierKey.Command },
            { "Opt", ModifierKey.Alt },
            { "Shift", ModifierKey.Shift },
            { "Alt", ModifierKey.Alt },
        };

        private static ModifierKey GetPhotoshopModifierKey(this string @string)
        {
            var output = ModifierKey.None;
            // On a miss, TryGetValue sets output to the enum's default value, and the caller
            // compares the result against None to reject the name.
            _modifierKeys.TryGetValue(@string, out output);
            return output;
        }

        /// <summary>
        /// Mapping modifier names with PS hotkeys
        /// Another exception here because of the F keys
        /// See KeyboardShortcutsParser for more details
        /// </summary>
        /// <param name="string">i.e: 'Shift+F3'</param>
        public static KeyboardKey GetPhotoshopKeyboardKey(this string @string)
        {
            if (@string == "")
            {
                return null;
            }
            var keys = @string.SplitCsv('+');
            var modifierKey = ModifierKey.None;
            for (int i = 0; i < keys.Length - 1; i++)
            {
                var m = keys[i].GetPhotoshopModifierKey();
                // A literal 'None' part also maps to None, so it is rejected like an unknown name.
                if (m == ModifierKey.None)
                {
                    Tracer.Error($"Unknown modifier key '{keys[i]}'");
                    return null;
                }

                modifierKey = modifierKey | m;
            }
            KeyboardKey output = null;
            // Example: 'Shift+F3' splits into ['Shift', 'F3']; 'F3' is longer than one character,
            // so it is looked up by name and Shift is attached afterwards.
            if (keys[keys.Length - 1].Length > 1)
            {
                output = KeyboardExtensions.GetKeyboardKey(keys[keys.Length - 1]);
                output = KeyboardKey.ChangeModifierKey(output, modifierKey);
            }
            else
            {
                // Example: 'Ctrl+z' ends in the single character 'z', which becomes 'Z' with the
                // Control modifier.
                output = KeyboardExtensions.GetKeyboardKey(char.ToUpper(keys[keys.Length - 1][0]), modifierKey);
            }
            return output;
        }

    }

}
