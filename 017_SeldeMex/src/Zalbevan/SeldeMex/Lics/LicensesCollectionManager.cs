/*
 * Keeps one process-wide license list. Init stores a copy and sets IsInitialized, Reset swaps in
 * an empty list and clears the flag, and lookups read whichever list is current.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalbevan.SeldeMex.Lics
{
    /// <summary>
    /// To be used for general purpose reuse of the obtained licenses for all interested users of the plugin
    /// </summary>
    internal static class LicensesCollectionManager
    {
        #region Properties
        public static bool IsInitialized { get; private set; } = false;

        private static List<License> lics;
        #endregion

        #region Public Interface

        public static void Init(List<License> licenses)
        {
            // Copying means later changes to the caller's list leave this one unchanged; a null
            // argument throws ArgumentNullException.
            lics = new List<License>(licenses);
            IsInitialized = true;
        }
        
        public static void Reset() 
        {
            lics = new List<License>();
            IsInitialized = false;
        }

        /// <summary>
        /// Keeps licenses whose PluginDeviceName matches the device name through EqualsNoCase, and
        /// maps each lowercased license name to IsValid. Before the first Init the list is null, so
        /// Where throws. Two matching licenses whose names lowercase alike make ToDictionary throw.
        /// </summary>
        public static Dictionary<string, bool> GetLicensedPluginsForDevice(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.ZalbevanCtPrimary:
                    return lics.Where(l => l.PluginDeviceName.EqualsNoCase("ZalbevanCt")).ToDictionary(l => l.PluginLicenseName.ToLowerInvariant(), l => l.IsValid);
                case DeviceType.ZalbevanCtSecondary:
                    return lics.Where(l => l.PluginDeviceName.EqualsNoCase("ZalbevanCtSecondary")).ToDictionary(l => l.PluginLicenseName.ToLowerInvariant(), l => l.IsValid);
                case DeviceType.ZalbevanLive:
                    return lics.Where(l => l.PluginDeviceName.EqualsNoCase("ZalbevanLive")).ToDictionary(l => l.PluginLicenseName.ToLowerInvariant(), l => l.IsValid);
                case DeviceType.ZalbevanLiveS:
                    return lics.Where(l => l.PluginDeviceName.EqualsNoCase("ZalbevanLiveS")).ToDictionary(l => l.PluginLicenseName.ToLowerInvariant(), l => l.IsValid);
            }
            // Reached only for device types outside the four cases; it logs the error and returns
            // an empty map.
            Tracer.Error("You have provided wrong Zalbevan device!");

            return new Dictionary<string, bool>();
        }
        #endregion
    }
}
