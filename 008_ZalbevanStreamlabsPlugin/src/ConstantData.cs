namespace Zalbevan.StreamlabsPlugin
{
    using System;

    /// <summary>
    /// The plug-in's action names (as Configuration.json lists them), the app's status values and the
    /// texts of the button images.
    /// </summary>
    public static class ConstantData
    {
        //#######################################################################
        // Actions whose parameters the plug-in lists

        public const String ScenesParams = "SceneSchangeSceneCommand";

        public const String SourcesParams = "SceneStoggleSceneItemVisibilityCommand";

        public const String MixersParams = "MixerSliderMixerAdjustment";

        //#######################################################################
        // Actions whose images the plug-in draws

        public const String EmptyStreamingBTNParams = "ToggleStreamingCommand";

        public const String EmptyRecordBTNParams = "ToggleRecordingCommand";

        public const String EmptyReplayBufferBTNParams = "ReplayBufToggleReplayBufferCommand";

        public const String EmptyStudioModeOnOffParams = "StudioModeToggleStudioModeCommand";

        public const String EmptyScenesParams = "SceneSchangeSceneCommand";

        public const String BtnRecordCommand = "ToggleRecordingCommand";

        //#######################################################################
        // Adjustments

        public const String AdjMasterVolume = "MasterVolumeAdjustment";

        public const String AdjFilterOpacity = "FilterOpacityAdjustment";

        public const String AdjVolMeterAudioSource = "VolMeterAudioSourceAdjustment";

        public const String AdjVolumeMixer = "MixerSliderMixerAdjustment";

        public const String AdjSourceOpacity = "SourceOpacityAdjustment";

        public const String AdjScenes = "ScenesAdjustment";

        //#######################################################################
        // The app's status values

        public const String OfflineOutputState = "offline";

        public const String StreamingStatus_OFFLINE = "offline";

        public const String StreamingStatus_STARTING = "starting";

        public const String StreamingStatus_LIVE = "live";

        public const String StreamingStatus_RECONNECTING = "reconnecting";

        public const String StreamingStatus_PAUSED = "paused";

        public const String StreamingStatus_STOPPING = "ending";

        public const String RecStatus_OFFLINE = "offline";

        public const String RecCurrState_OFFLINE = "offline";

        public const String RecCurrState_STARTING = "starting";

        public const String RecCurrState_RECORDING = "recording";

        public const String RecCurrState_STOPPING = "stopping";

        public const String ReplayBufferState_ONLINE225 = "running";

        public const String ReplayBufferState_ONLINE500 = "started";

        public const String ReplayBufferState_ACTIVE = "active";

        public const String ReplayBufferState_SAVING = "saving";

        /// <summary>
        /// The request for the recording status: service and method.
        /// </summary>
        public const String RecordingSStatus = "StreamingService.getRecordingStatus";

        //#######################################################################
        // Texts

        public const String RecordingBtnIcon_OfflineREC = "REC";

        public const String RecordingBtnIcon_RecordingElem = "RECORDING";

        public const String ElemRecord = "REC";

        public const String ElemBuffering = "REPLAY ON";

        public const String ElemBufferingOffline = "REPLAY";

        public const String CurrentActiveScene = "On air";

        public const String MaybeDefCollection = "Scene";

        public const String DbgMsgAdjustment = "Streamlabs: the plug-in is busy, the adjustment is dropped";
    }

    /// <summary>
    /// The plug-in's messages.
    /// </summary>
    public static class StringData
    {
        /// <summary>
        /// Arguments: whether the list is missing, the value, the action.
        /// </summary>
        public const String GetActionParameterByValDynamicArrParIna = "Streamlabs: no parameters to look up (list missing: {0}) for value '{1}' of action '{2}'";

        public const String UndefinedValue = "Undefined";
    }
}
