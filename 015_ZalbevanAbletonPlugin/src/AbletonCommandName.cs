namespace Zalbevan.AbletonPlugin
{
    using System;

    /// <summary>
    /// The names of the wheel tools' commands and events.
    /// </summary>
    public static class AbletonCommandName
    {
        public const String IWS_WHEELTOOL_TEMPO_DELTA = "IWS_WHEELTOOL_TEMPO_DELTA";

        public const String IWS_CLIP_TOGGLE_PLAY_STOP = "IWS_CLIP_TOGGLE_PLAY_STOP";

        public const String IWS_SELECTED_CLIP_CHANGED = "IWS_SELECTED_CLIP_CHANGED";

        public const String IWS_GET_SELECTED_CLIP_NAME = "IWS_GET_SELECTED_CLIP_NAME";

        public const String IWS_DEVICE_TOGGLE_ON_OFF = "IWS_DEVICE_TOGGLE_ON_OFF";
    }
}
