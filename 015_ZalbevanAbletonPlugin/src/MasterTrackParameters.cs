/*
 * Lists the three master track encoders, volume, pan and prehear, under the "Track" group that
 * TrackParameters also uses.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;

    public static class MasterTrackParameters
    {
        private const String GroupName = "Track";
        /// <summary>
        /// Built once when the class is first used; every read returns the same array.
        /// </summary>
        public static PluginActionParameter[] Encoders { get; } = GetEncoders();
        private static PluginActionParameter[] GetEncoders()
        {
            return new PluginActionParameter[]
            {
                new PluginActionParameter($"{'\uEA00'} Volume", "Changes the volume of the track", GroupName),
                new PluginActionParameter($"{'\uEA03'} Pan", "Pan the sounds to left or right.", GroupName),
                new PluginActionParameter($"{'\uEA02'} Prehear", "Prehear Volume", GroupName),
            };
        }
    }
}
