/*
 * Lists the twelve song-level button actions under the "Song" group; the array is built once, on
 * first use of the class, and every reader gets the same array.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;

    public static class SongParameters
    {
        private const String GroupName = "Song";

        /// <summary>
        /// Initialized from GetButtons when the class is first used, so it holds exactly twelve
        /// entries in the order listed below.
        /// </summary>
        public static PluginActionParameter[] Buttons { get; } = GetButtons();

        private static PluginActionParameter[] GetButtons()
        {
            // Names are plain text, while most descriptions start with an escaped character; the
            // description of the fullscreen entry says what the first and second presses do.
            return new PluginActionParameter[]
            {
                new PluginActionParameter("Global Automation Re-Enable", "\uEAEC Re-enable automation arm", GroupName),
                new PluginActionParameter("Capture MIDI",                "\uEAEB Capture MIDI",              GroupName),
                new PluginActionParameter("Tap",                         "\uEB00 Tap",                       GroupName),
                new PluginActionParameter("Re-Trigger",                  "\uEB05 Re-Trigger",                GroupName),
                new PluginActionParameter("Overdub",                     "\uEB04 Toggle overdub",            GroupName),
                new PluginActionParameter("Metronome",                   "\uEACE Toggle metronome",          GroupName),
                new PluginActionParameter("Layout View",                 "\uEB01 Toggle between layout view options", GroupName),
                new PluginActionParameter("Toggle FullscreenMode",       "First press -> Fullscreen editor, second -> Fullscreen mixer", GroupName),
                new PluginActionParameter("Record Quantization",         "\uEABF Record Quantization",       GroupName),
                new PluginActionParameter("BPM",                         "\uEABB BPM",                       GroupName),
                new PluginActionParameter("Song Position",               "\uEABE Song Time",                 GroupName),
                new PluginActionParameter("Song Button 12",              "Twelfth song button",              GroupName)
            };
        }
    }
}
