namespace Zalbevan
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Keyboard keys from their names.
    /// </summary>
    public static class KeyboardExtensions
    {
        /// <summary>
        /// The key of a name without modifiers: a letter or digit, a VirtualKeyCode name in any case
        /// ("F3", "Tab", "VK_LEFT") or a hexadecimal code ("0x25"); null for an unknown key.
        /// </summary>
        public static KeyboardKey GetKeyboardKey(String keyName)
        {
            if (String.IsNullOrEmpty(keyName))
            {
                return null;
            }

            if (keyName.Length == 1)
            {
                return GetKeyboardKey(keyName[0], ModifierKey.None);
            }

            var virtualKeyCode = VirtualKeyCode.None;
            if (keyName.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                virtualKeyCode = Int32.TryParse(keyName.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code) ? (VirtualKeyCode)code : VirtualKeyCode.None;
            }
            else if (!Char.IsDigit(keyName[0]) && !keyName.Contains(",") && Enum.TryParse(keyName, true, out VirtualKeyCode namedKeyCode))
            {
                virtualKeyCode = namedKeyCode;
            }

            return virtualKeyCode == VirtualKeyCode.None ? null : new KeyboardKey(virtualKeyCode, ModifierKey.None);
        }

        /// <summary>
        /// The key of a letter or digit with the modifiers; null for any other character.
        /// </summary>
        public static KeyboardKey GetKeyboardKey(Char key, ModifierKey modifierKey)
        {
            var keyboardKey = new KeyboardShortcut(key, modifierKey).KeyboardKey1;
            return keyboardKey.VirtualKeyCode == VirtualKeyCode.None ? null : keyboardKey;
        }
    }
}
