namespace Zalbevan.AbletonPlugin
{
    using System;

    /// <summary>
    /// The names that the plug-in, its folders and wheel tools share with the application's script.
    /// </summary>
    public static class Constants
    {
        public const String LoadBrowserFolderCommand = "LoadBrowserFolder";

        public const String LoadBrowserItemCommand = "LoadBrowserItem";

        public const String PreviewBrowserItemCommand = "PreviewBrowserItem";

        public const String StopItemPreviewCommand = "StopItemPreview";

        public const String FolderLoadedEvent = "FolderLoaded";

        public static class Actions
        {
            // The views are switched by the view control's own "set view" command.
            public const String NavigateSessionView = "set view";

            public const String NavigateArrangementView = "set view";

            public const String LaunchClipSlot = "LaunchClipSlot";

            public const String SwitchTracks = "SwitchTracks";

            public const String SelectPreviousTrack = "SelectPreviousTrack";

            public const String SelectNextTrack = "SelectNextTrack";

            public const String SelectCurrentTrackDevice = "SelectCurrentTrackDevice";

            public const String SwitchTracksDisplayName = "Switch Tracks";

            public const String OverdubToggleDisplayName = "Overdub";

            public const String MetronomeToggleDisplayName = "Metronome";

            public const String TapTempoDisplayName = "Tap Tempo";

            public const String TapTempoAndNudgeUpDisplayName = "Tap Tempo / Nudge Up";

            public const String TapTempoAndNudgeDownDisplayName = "Tap Tempo / Nudge Down";

            public const String NudgeTempoUpToggleDisplayName = "Nudge Up";

            public const String NudgeTempoDownToggleDisplayName = "Nudge Down";

            public const String ClipTriggerQuantizationEncoderDisplayName = "Clip Trigger Quantization";

            public const String TempoEncoderDisplayName = "Tempo";

            public const String SwingAmountEncoderDisplayName = "Swing Amount";

            public const String MetronomeVolumeEncoderDisplayName = "Metronome Volume";

            public const String RecordTimeEncoderDisplayName = "Record Time";

            public const String SelectedSceneDisplayName = "Scene";

            public static class Parameters
            {
                public const String OverdubToggle = "Overdub";

                public const String MetronomeToggle = "Metronome";

                public const String TapTempo = "TapTempo";

                public const String TapTempoAndNudgeUp = "TapTempoAndNudgeUp";

                public const String TapTempoAndNudgeDown = "TapTempoAndNudgeDown";

                public const String NudgeTempoUpToggle = "NudgeTempoUpToggle";

                public const String NudgeTempoDownToggle = "NudgeTempoDownToggle";

                public const String ClipTriggerQuantizationEncoder = "ClipTriggerQuantization";

                public const String TempoEncoder = "Tempo";

                public const String SwingAmountEncoder = "SwingAmount";

                public const String MetronomeVolumeEncoder = "MetronomeVolume";

                public const String RecordTimeEncoder = "RecordTime";

                public const String SelectedScene = "SelectedScene";

                public const String SessionView = "Session";

                public const String ArrangementView = "Arranger";

                public const String NudgeTempo = "NudgeTempo";

                public const String NudgeTempoUp = "NudgeTempoUp";

                public const String NudgeTempoDown = "NudgeTempoDown";

                public const String SelectScene = "SelectScene";

                public const String Up = "Up";

                public const String Down = "Down";

                public const String AudioClipEncoder = "AudioClipEncoder";

                public const String MidiClipEncoder = "MidiClipEncoder";

                public const String ResetAudioClipEncoder = "ResetAudioClipEncoder";

                public const String ResetMidiClipEncoder = "ResetMidiClipEncoder";

                public const String AudioClipButton = "AudioClipButton";

                public const String MidiClipButton = "MidiClipButton";

                public const String SwitchTracks = "SwitchTracks";
            }
        }

        public static class WheelTools
        {
            public const String TrackInfo = nameof(WheelToolTrackInfo);

            public const String ClipZoom = nameof(WheelToolClipInfo);
        }

        public static class Adjustments
        {
            /// <summary>
            /// Joins the parts of a folder's action parameter, e.g. a clip's position and name.
            /// </summary>
            public const Char Delimiter = '|';
        }
    }
}
