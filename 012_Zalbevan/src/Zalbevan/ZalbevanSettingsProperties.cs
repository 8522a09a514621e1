namespace Zalbevan
{
    using System;

    /// <summary>
    /// Keys of the settings that the client library reads and writes through ZalbevanSettings.
    /// </summary>
    public static class ZalbevanSettingsProperties
    {
        public const String TelemetryEnabled = nameof(TelemetryEnabled);

        public const String TelemetryPersonalDataConsent = nameof(TelemetryPersonalDataConsent);
    }
}
