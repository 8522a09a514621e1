namespace Zalbevan
{
    using System;

    /// <summary>
    /// The keys of an action: KeyboardKey1 for a button press or a turn up, KeyboardKey2 (null for
    /// buttons) for a turn down.
    /// </summary>
    public class KeyboardShortcut
    {
        public KeyboardKey KeyboardKey1 { get; }

        public KeyboardKey KeyboardKey2 { get; }

        public KeyboardShortcut(KeyboardKey keyboardKey)
            : this(keyboardKey, null)
        {
        }

        public KeyboardShortcut(KeyboardKey keyboardKeyPlus, KeyboardKey keyboardKeyMinus)
        {
            this.KeyboardKey1 = keyboardKeyPlus;
            this.KeyboardKey2 = keyboardKeyMinus;
        }

        /// <summary>
        /// A letter or digit key, either case giving the same key without Shift; any other character gives VirtualKeyCode.None.
        /// </summary>
        public KeyboardShortcut(Char character, ModifierKey modifierKey)
            : this(new KeyboardKey(GetVirtualKeyCode(character), modifierKey))
        {
        }

        private static VirtualKeyCode GetVirtualKeyCode(Char character)
        {
            var upper = Char.ToUpperInvariant(character);
            if ((upper >= 'A') && (upper <= 'Z'))
            {
                return VirtualKeyCode.VK_A + (upper - 'A');
            }

            if ((character >= '0') && (character <= '9'))
            {
                return VirtualKeyCode.VK_0 + (character - '0');
            }

            return VirtualKeyCode.None;
        }
    }
}
