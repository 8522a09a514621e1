namespace Zalbevan
{
    /// <summary>
    /// Setting names of the device options.
    /// </summary>
    public static class ZalbevanSettingsKeys
    {
        public const string EncoderAccelerationEnabled = "EncoderAccelerationEnabled";

        public const string DialAccelerationEnabled = "DialAccelerationEnabled";

        public const string WheelAccelerationEnabled = "WheelAccelerationEnabled";
    }
}
