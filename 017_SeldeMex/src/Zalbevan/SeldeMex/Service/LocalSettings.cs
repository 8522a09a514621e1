namespace Zalbevan.SeldeMex.Service
{
    using System;

    /// <summary>
    /// The cloud paths and form names of the profile backup and the update statistics.
    /// </summary>
    internal static class LocalSettings
    {
        public const String CloudSettingsUploadConfiguration = "api/1.0/profiles/";

        public const String CloudSettingsDeleteConfiguration = "api/1.0/profiles/";

        /// <summary>
        /// The profile's name and the ticks it was saved with.
        /// </summary>
        public const String CloudSettingsDownloadConfiguration = "api/1.0/profiles/{0}?timestamp={1}";

        public const String CloudSettingsSendStatistics = "api/1.0/";

        public const String FormDataTimestampName = "timestamp";

        public const String FormDataUserProfileName = "profile";

        public const Int32 FileContentZero = 0;

        public const String FileContentMediaType = "application/octet-stream";

        public const String ContentTypeJson = "application/json";

        public const String Cloud2UpdateStatisticsLogTitle = "Update statistics not sent: ";
    }
}
