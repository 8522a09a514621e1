namespace Zalbevan.StreamlabsPlugin
{
    using System;
    using System.Globalization;
    using System.Linq;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Text helpers, the values read from the app's JSON answers, and the names of the app's events.
    /// </summary>
    public static class Utils
    {
        public const String ArgsSeparatorStr = ", ";

        public const String StrCrLf = "\r\n";

        public static readonly IFormatProvider EnFormatProvider = CultureInfo.InvariantCulture;

        /// <summary>
        /// The text of the first property of that name anywhere in the JSON answer; null when it has none.
        /// </summary>
        public static String GetValueFromJson(String json, String key)
            => JObject.Parse(json).Descendants().OfType<JProperty>().FirstOrDefault(p => p.Name == key)?.Value.ToString();

        /// <summary>
        /// Whether the audio source model in the JSON answer is muted.
        /// </summary>
        public static Boolean IsAudioSourceMuted(String json)
            => Boolean.TryParse(GetValueFromJson(json, "muted"), out var muted) && muted;

        /// <summary>
        /// The events of the app, by the resource of the event message; the message's data carries
        /// the arguments as its name and its id.
        /// </summary>
        public static class ClientEventNames
        {
            /// <summary>
            /// Another scene is on output: the scene's id and name.
            /// </summary>
            public const String SceneItemVisibilityChanged = "scene_visibility_changed";

            public const String SceneCollectionsChanged = "scene_collections_changed";

            public const String SceneCollectionChanged = "scene_collection_changed";

            /// <summary>
            /// The item events: the source's id.
            /// </summary>
            public const String SceneItemAdded = "scene_item_added";

            public const String SceneItemRemoved = "scene_item_removed";

            public const String SceneItemActiveChanged = "scene_item_active_changed";

            /// <summary>
            /// An item was shown or hidden: the parameter "sceneId,sceneItemId,sourceId,visible".
            /// </summary>
            public const String SceneItemVisibilityChangedByParameter = "scene_item_visibility_changed";

            /// <summary>
            /// A scene or an item was renamed or removed: its id, its name and the kind of change.
            /// </summary>
            public const String SceneItemRenamed = "scene_item_renamed";

            public const String StreamingServiceStatus = "streaming_service_status";

            /// <summary>
            /// The status events: the new status.
            /// </summary>
            public const String StreamingStatus = "streaming_status_changed";

            public const String RecordingStatus = "recording_status_changed";

            public const String ReplayBufferStatus = "replay_buffer_status_changed";

            public const String StudioModeSwitched = "studio_mode_switched";

            /// <summary>
            /// The studio mode as read: "True" or "False".
            /// </summary>
            public const String StudioModeSuccessfulReadMode = "studio_mode_read";
        }
    }
}
