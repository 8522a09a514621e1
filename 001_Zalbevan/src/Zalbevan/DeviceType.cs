namespace Zalbevan
{
    /// <summary>
    /// The kinds of device, plain values in an order that the code compares with "&lt;":
    /// - below Ralvivio0 the first-console family, whose layouts are DeviceLayout1 (buttons and
    ///   encoders); from Ralvivio0 up the touch-screen consoles, whose layouts are DeviceLayout2
    ///   (touch pages; the touch-page REST module's fixed DeviceType12 is one of them);
    /// - below MX2 the devices that get no debug licences (Zalbevan1, Ralvivio); MX2 and above get
    ///   them (MX2, RalvivioCli, Zalbevan3 share one licence table).
    /// MX2 is 16 and the types after it lie below 32, so the licence test "(type &amp; MX2) == 0"
    /// agrees with "type &lt; MX2" for every single type.
    /// </summary>
    public enum DeviceType
    {
        None = 0,
        NoDevice = 1,
        Unknown = 2,

        // First-console family (DeviceLayout1).
        Zalbevan1 = 3,
        SingleEncoder = 4,
        Rogue = 5,
        Vega = 6,
        VirtualGroup2 = 7,
        ZalbevanWirelessKeypad = 8,
        Ralvivio = 9,

        // Touch-screen consoles (DeviceLayout2).
        Ralvivio0 = 10,
        Zalbevan5 = 11,
        DeviceType12 = 12,
        Live = 13,
        Live_S = 14,
        ZalbevanCtfamily = 15,

        // Licence group with debug licences.
        MX2 = 16,
        RalvivioCli = 17,
        Zalbevan3 = 18,
        ZalbevanCtPrimary = 19,
        ZalbevanCtSecondary = 20,
        ZalbevanLive = 21,
        ZalbevanLiveS = 22,

        All = 23,
    }
}
