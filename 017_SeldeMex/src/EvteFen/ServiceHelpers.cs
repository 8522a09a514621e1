namespace EvteFen
{
    using System;

    using Zalbevan;

    /// <summary>
    /// Where the service's cloud is: the cloud client and the browser sign-in ask it.
    /// </summary>
    public static class ServiceHelpers
    {
        /// <summary>
        /// True for the production cloud; internal builds run against the staging cloud.
        /// </summary>
        public static Boolean IsProduction => !Helpers.IsInternalVersion;

        /// <summary>
        /// The cloud's base address, from the setting Cloud/BaseUrl (this machine when unset).
        /// </summary>
        public static String GetCloudBaseUrl() => ZalbevanSettings.Instance.Get("BaseUrl", "http://localhost/", "Cloud");
    }
}
