namespace Zalbevan.ObsStudioPlugin.Constants
{
    using System;

    /// <summary>
    /// Static OBS Websocket Plugin Constants.
    /// </summary>
    public static class Constant
    {
        /// <summary> Windows Process name. </summary>
        public const String ObsStudioProcName = "obs64";

        /// <summary> Mac Process name. </summary>
        public const String ObsStudioMacProcName = "OBS";

        /// <summary> Bundle ID. </summary>
        public const String ObsStudioBundleName = "com.obsproject.obs-studio";

        /// <summary> Streamlabs OBS client application process name. </summary>
        public const String StreamlabsProcName = "Streamlabs OBS";
    }
}
