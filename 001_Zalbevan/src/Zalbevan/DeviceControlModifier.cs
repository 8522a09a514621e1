namespace Zalbevan
{
    using System;

    /// <summary>
    /// Modifiers held with a control, as flags: the keyboard modifiers of the older plug-ins, and
    /// the variations the layouts scan for. The lower-case names are aliases used by some plug-ins.
    /// </summary>
    [Flags]
    public enum DeviceControlModifier
    {
        None = 0,
        Shift = 0x01,
        Ctrl = 0x02,
        alt = 0x04,
        ShiftAlt = Shift | alt,

        Resolution = 0x08,
        SecondaryControls = 0x10,
        TouchActionVariation = 0x20,
        ActionParameter = 0x40,

        none = None,
        shift = Shift,
        altShift = ShiftAlt,
    }
}
