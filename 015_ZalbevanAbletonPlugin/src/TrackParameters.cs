/*
 * Lists the track-level controls under the "Track" group. There are fourteen encoders for volume,
 * pan, the ten sends A to J, input gain and input trim. There are ten buttons for routing, arming,
 * muting, soloing, folding and similar actions. Both arrays are built once, on first use of the
 * class, and all readers share them.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;

    public static class TrackParameters
    {
        /// <summary>
        /// This is the same group name that MasterTrackParameters uses, so master track and regular
        /// track encoders fall under one group.
        /// </summary>
        private const String GroupName = "Track";

        /// <summary>
        /// Static initializers run in the order they are written, so Encoders is filled before
        /// Buttons; neither one depends on the other.
        /// </summary>
        public static PluginActionParameter[] Encoders { get; } = GetEncoders();

        public static PluginActionParameter[] Buttons { get; } = GetButtons();

        private static PluginActionParameter[] GetEncoders()
        {
            // The send encoders sit at indexes 2 to 11, so send A is index 2 and send J is index
            // 11; input gain and input trim are at 12 and 13.
            return new PluginActionParameter[]
            {
                new PluginActionParameter($"{'\uEA00'} Volume", "Changes the volume of the track", GroupName),
                new PluginActionParameter($"{'\uEA03'} Pan", "Pan the sounds to left or right.", GroupName),
                new PluginActionParameter($"{'\uEA02'} Send A", "Controls the send A level of the track", GroupName),
                new PluginActionParameter($"{'\uEA04'} Send B", "Controls the send B level of the track", GroupName),
                new PluginActionParameter($"{'\uEA05'} Send C", "Controls the send C level of the track", GroupName),
                new PluginActionParameter($"{'\uEA06'} Send D", "Controls the send D level of the track", GroupName),
                new PluginActionParameter($"{'\uEA07'} Send E", "Controls the send E level of the track", GroupName),
                new PluginActionParameter($"{'\uEA08'} Send F", "Controls the send F level of the track", GroupName),
                new PluginActionParameter($"{'\uEAF9'} Send G", "Controls the send G level of the track", GroupName),
                new PluginActionParameter($"{'\uEAFA'} Send H", "Controls the send H level of the track", GroupName),
                new PluginActionParameter($"{'\uEAFB'} Send I", "Controls the send I level of the track", GroupName),
                new PluginActionParameter($"{'\uEAFC'} Send J", "Controls the send J level of the track", GroupName),
                new PluginActionParameter($"{'\uEA0B'}  Input Gain", "Controls the input gain of the track", GroupName),
                new PluginActionParameter($"{'\uEA12'} Input Trim", "Controls the input trim of the track", GroupName)
            };
        }

        private static PluginActionParameter[] GetButtons()
        {
            // Most names and descriptions start with the same escaped character; the description
            // of Track to Selected Slot spans several lines through \n, listing its default and
            // two options, each after its own escaped character.
            return new PluginActionParameter[]
            {
                new PluginActionParameter("\uEABC Device MIDI Out",     "\uEABC Device MIDI Out", GroupName),
                new PluginActionParameter("\uEABD Clear MIDI Routing",  "\uEABD Clear MIDI routing", GroupName),
                new PluginActionParameter("\uEAC2 Duplicate Track",     "\uEAC2 Duplicate track with all Routing", GroupName),
                new PluginActionParameter("\uEB02 Re-Enable",           "Re-enable track automation play", GroupName),
                new PluginActionParameter("\uEAC1 Scroll to Track",     "\uEAC1 Scroll to the first track in arrangement", GroupName),
                new PluginActionParameter("Track to Selected Slot",     "Track to Selected Slot\nDefault\n\uEAE9: Track\n\uEAEA: Return", GroupName),
                new PluginActionParameter("\uEB03 Arm",                 "\uEB03 Track arm", GroupName),
                new PluginActionParameter("\uEAEE Mute",                "\uEAEE Mute track", GroupName),
                new PluginActionParameter("\uEAEF Solo",                "\uEAEF Solo track", GroupName),
                new PluginActionParameter("\uEABA Fold",                "\uEABA Fold track", GroupName)
            };
        }
    }
}
