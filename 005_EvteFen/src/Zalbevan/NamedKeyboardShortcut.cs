/*
 * Turns a parameter string of the form Key+|Key-|Name into a keyboard shortcut that carries a
 * display name. Create splits the string with a regular expression and resolves the key names
 * through KeyboardExtensions. It returns null when the string does not match or a needed key is
 * unknown. Buttons need only the first key, and encoders need both.
 */
using System;
using System.Text.RegularExpressions;

namespace Zalbevan
{
    public class NamedKeyboardShortcut : KeyboardShortcut
    {
        public String Name { get; private set; }

        public NamedKeyboardShortcut(KeyboardKey keyboardKeyPlus, KeyboardKey keyboardKeyMinus, String name) : base(keyboardKeyPlus, keyboardKeyMinus)
        {
            this.Name = name;
        }

        /// <summary>
        /// Create a NamedKeyboardShortcut from a parameter string.
        /// </summary>
        /// <param name="parameter">Parameter string in following format : Key+|Key-|Name</param>
        public static NamedKeyboardShortcut Create(String parameter, Boolean isButton)
        {
            // Group 1 takes at least one character up to the first '|', group 2 takes up to the
            // next '|' and may be empty, and group 3 takes the rest. "A|B|Zoom" gives "A", "B" and
            // "Zoom", while "A|B|C|D" gives the name "C|D".
            Match match = Regex.Match(parameter, @"(.+?)\|(.*?)\|(.*)");

            if (!match.Success || match.Groups.Count != 4)
            {
                Tracer.Error("Invalid shortcut parameter: " + parameter);
                return null;
            }

            var keyPlus = KeyboardExtensions.GetKeyboardKey(match.Groups[1].Value);

            // An unknown first key returns null without logging an error.
            if (keyPlus is null)
            {
                return null;
            }

            String name = match.Groups[3].Value;

            // Buttons ignore the second field, so it may be empty or hold an unknown key.
            if (isButton)
            {
                return new NamedKeyboardShortcut(keyPlus, null, name);
            }

            // Encoders fail with null when the second key is empty or unknown.
            var keyMinus = KeyboardExtensions.GetKeyboardKey(match.Groups[2].Value);

            if (keyMinus is null)
            {
                return null;
            }

            return new NamedKeyboardShortcut(keyPlus, keyMinus, name);
        }
    }
}
