namespace Zalbevan
{
    /// <summary>
    /// How a control is used: pressed (Button) or turned (Encoder). The core asks for the same items
    /// under other names: Command and ButtonSystem are buttons, Adjustment and Dial are encoders; the
    /// lower-case names are aliases used by the Photoshop plug-ins.
    /// </summary>
    public enum DeviceControlType
    {
        Button = 0,
        Encoder = 1,

        Command = Button,
        ButtonSystem = Button,
        Adjustment = Encoder,
        Dial = Encoder,

        button = Button,
        encoder = Encoder,
    }
}
