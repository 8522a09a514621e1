namespace Zalbevan.StreamlabsPlugin
{
    using System;

    /// <summary>
    /// The names the plug-in uses on the app's pipe: the pipe, the services, their methods and the
    /// subscription requests.
    /// </summary>
    public static class Constants
    {
        public const String StreamlabsPipe = "slobs";

        public const String LogHeader = "[Streamlabs]";

        //#######################################################################
        // Services (the resource of a request)

        public const String ScenesService = "ScenesService";

        public const String SceneItemsService = "SceneItemsService";

        public const String SceneItemModelService = "SceneItemModelService";

        public const String SourcesService = "SourcesService";

        public const String VolmetersService = "VolmetersService";

        public const String StreamingService = "StreamingService";

        public const String TransitionsService = "TransitionsService";

        public const String AlertModelService = "AlertModelService";

        public const String SoundModelService = "SoundModelService";

        //#######################################################################
        // Methods

        /// <summary>
        /// The model of a resource: the scenes of ScenesService, the statuses of StreamingService, the
        /// studio mode of TransitionsService.
        /// </summary>
        public const String IpcRequestMethod = "getModel";

        /// <summary>
        /// The model of an audio source (its mute state and deflection).
        /// </summary>
        public const String ObtainJsonModel = "getModel";

        public const String AudioSourceModelMethod = "getModel";

        public const String SetJsonProperty = "setDeflection";

        public const String AudioDeflection = "deflection";

        public const String GetSceneItems = "getItems";

        public const String SetActiveScene = "makeSceneActive";

        public const String SetVisibility = "setVisibility";

        public const String Opacity = "opacity";

        public const String SetOpacity = "setOpacity";

        public const String ToggleStreaming = "toggleStreaming";

        public const String ToggleRecording = "toggleRecording";

        public const String SaveReplay = "saveReplay";

        public const String StartReplayBuffer = "startReplayBuffer";

        public const String StopReplayBuffer = "stopReplayBuffer";

        public const String EnableStudioMode = "enableStudioMode";

        public const String DisableStudioMode = "disableStudioMode";

        public const String MakeTransition = "executeStudioModeTransition";

        public const String TurnGameOverlay = "toggleOverlay";

        public const String ToggleMute = "toggleMute";

        public const String SkipAlert = "skipAlert";

        //#######################################################################
        // Subscriptions

        /// <summary>
        /// Subscribes to the events of the resource.
        /// </summary>
        public const String Event = "subscribe";

        public const String UnEvent = "unsubscribe";

        public const String AudioChange = "sourceMuteChange";

        public const String RecordingRecordedFileChanged = "recordingFileChange";

        public const String RecordingStatusesChanged = "recordingStatusChange";

        public const String ReplayBufferFileWrite = "replayBufferFileWrite";
    }
}
