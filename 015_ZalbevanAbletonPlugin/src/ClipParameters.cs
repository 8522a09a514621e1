/*
 * Builds the fixed lists of buttons and encoders for MIDI clips and audio clips. The static
 * constructor assembles each list once. It puts the shared general entries, labelled with the
 * clip's group name, ahead of the entries specific to the clip type. The public getters return
 * those same arrays on every call, so replacing an element changes it for every caller.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Linq;
    public static class ClipParameters
    {
        private const String MidiClipGroupName = "Midi Clip";
        private const String AudioClipGroupName = "Audio Clip";

        /// <summary>
        /// The static constructor runs before any member of the class is first used, so the getters
        /// never see these fields unset.
        /// </summary>
        private static readonly PluginActionParameter[] audioClipButtons;
        private static readonly PluginActionParameter[] audioClipEncoders;
        private static readonly PluginActionParameter[] midiClipButtons;
        private static readonly PluginActionParameter[] midiClipEncoders;

        public static PluginActionParameter[] GetAudioClipButtons1()
        {
            return audioClipButtons;
        }

        public static PluginActionParameter[] GetAudioClipEncoders1()
        {
            return audioClipEncoders;
        }

        public static PluginActionParameter[] GetMidiClipButtons1()
        {
            return midiClipButtons;
        }

        public static PluginActionParameter[] GetMidiClipEncoders()
        {
            return midiClipEncoders;
        }

        //Global methods
        private static PluginActionParameter[] GetGeneralEncoders(String groupName)
        {
            // The group name is passed in, so the same six encoders appear under either clip
            // group; each call builds a new array.
            return new PluginActionParameter[]
            {
                new PluginActionParameter($"{'\uEA0B'} Start",              "The start of the clip",         groupName),
                new PluginActionParameter($"{'\uEA0E'} End",                "The end of the clip",           groupName),
                new PluginActionParameter($"{'\uEA0C'} Gain",               "Changes the clip gain",         groupName),
                new PluginActionParameter($"{'\uEA09'} Loop Start",         "Move the loop start",           groupName),
                new PluginActionParameter($"{'\uEA0A'} Loop End",           "Move the loop end",             groupName),
                new PluginActionParameter($"{'\uEA0D'} Loop Position",      "Position in the loop",          groupName)
            };
        }

        private static PluginActionParameter[] GetGeneralButtons(String groupName)
        {
            // Duplicate is the only general button, so it comes first in both button lists.
            return new PluginActionParameter[]
            {
                new PluginActionParameter("Duplicate",       "Duplicate Clip",   groupName),
            };
        }

        private static PluginActionParameter[] GetAudioClipEncoders()
        {
            // These three are appended after the six general encoders, giving nine audio encoders,
            // while MIDI clips get only the six general ones.
            return new PluginActionParameter[]
            {
                new PluginActionParameter($"{'\uEA0F'} Pitch", "Pitch of the audio clip", AudioClipGroupName),
                new PluginActionParameter($"{'\uEA0F'} Audio Control 2", "Second audio clip control", AudioClipGroupName),
                new PluginActionParameter($"{'\uEA0F'} Audio Control 3", "Third audio clip control", AudioClipGroupName),
            };
        }

        private static PluginActionParameter[] GetAudioClipButtons()
        {
            return new PluginActionParameter[]
            {
                new PluginActionParameter("Quantize",    "Quantize to grid",    AudioClipGroupName),
                new PluginActionParameter("Delete",      "Delete Clip",          AudioClipGroupName),
                new PluginActionParameter("Audio Button 3", "Third audio clip button", AudioClipGroupName),
            };
        }

        private static PluginActionParameter[] GetMidiClipButtons()
        {
            return new PluginActionParameter[]
            {
                new PluginActionParameter("Quantize",    "Quantize to grid",    MidiClipGroupName),
                new PluginActionParameter("Delete",      "Delete Clip",          MidiClipGroupName),
            };
        }
        static ClipParameters()
        {
            // The audio buttons are Duplicate, Quantize, Delete and Audio Button 3, four in all;
            // the MIDI buttons are Duplicate, Quantize and Delete, three in all.
            audioClipButtons = Enumerable.Concat(GetGeneralButtons(AudioClipGroupName), GetAudioClipButtons())
                .ToArray();

            midiClipButtons = Enumerable.Concat(GetGeneralButtons(MidiClipGroupName), GetMidiClipButtons())
                .ToArray();

            // MIDI clips have no encoders of their own, so the general list is used as it is.
            midiClipEncoders = GetGeneralEncoders(MidiClipGroupName);

            // The general encoders come first, so indexes 0 to 5 mean the same control for both
            // clip types and the audio-only encoders start at index 6.
            audioClipEncoders = Enumerable.Concat(GetGeneralEncoders(AudioClipGroupName), GetAudioClipEncoders())
                                .ToArray();
        }
    }
}
