namespace Zalbevan
{
    using System;

    /// <summary>
    /// Modifier keys held with a key, as flags. Ctrl is Control and Option is Alt. Command is Control
    /// too: the plug-ins write their applications' shortcuts with Command (Command+C copies) and the
    /// native layer presses Control for it. Meta is the Windows key (the Command key on a Mac), the
    /// same as LeftWindows, which the native layer presses.
    /// </summary>
    [Flags]
    public enum ModifierKey
    {
        None = 0x00,
        Shift = 0x01,
        Control = 0x02,
        Alt = 0x04,
        Meta = 0x08,
        RightAlt = 0x10,
        CapsLock = 0x20,

        Ctrl = Control,
        Command = Control,
        Option = Alt,
        LeftWindows = Meta,

        ControlShift = Control | Shift,
        AltShift = Alt | Shift,
        ControlAlt = Control | Alt,
    }
}
