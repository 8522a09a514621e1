namespace Zalbevan
{
    /// <summary>
    /// Values are explicit hex codes; keep them unchanged when adding members.
    /// </summary>
    public enum Zalbevan1DeviceSubType
    {
        LDP    = 0x50,
        LDX    = 0x58,

        /// <summary>
        /// 0xff marks a sub-type that has not been set.
        /// </summary>
        NotSet = 0xff
    }


    public enum Zalbevan1ColorMode
    {
        Hue    = 0x01,
        Sat    = 0x02,
        Lum    = 0x03,
        Bw     = 0x04
    }


    /// <summary>
    /// LED values run in reverse order to the matching color modes.
    /// </summary>
    public enum Zalbevan1Led
    {
        Hue             = 0x04,
        Sat             = 0x03,
        Lum             = 0x02,
        CustomMode      = 0x01
    }
}
