namespace Zalbevan
{
    /// <summary>
    /// One key press: a key with the modifiers held with it.
    /// </summary>
    public class KeyboardKey
    {
        public VirtualKeyCode VirtualKeyCode { get; }

        public ModifierKey ModifierKey { get; }

        public KeyboardKey(VirtualKeyCode virtualKeyCode, ModifierKey modifierKey)
        {
            this.VirtualKeyCode = virtualKeyCode;
            this.ModifierKey = modifierKey;
        }

        /// <summary>
        /// The same key with the given modifiers in place of its own; null for a null key.
        /// </summary>
        public static KeyboardKey ChangeModifierKey(KeyboardKey keyboardKey, ModifierKey modifierKey)
            => keyboardKey == null ? null : new KeyboardKey(keyboardKey.VirtualKeyCode, modifierKey);
    }
}
