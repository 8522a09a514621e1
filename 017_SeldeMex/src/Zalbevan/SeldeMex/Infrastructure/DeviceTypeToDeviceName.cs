/*
 * Maps the four listed DeviceType values to the device name strings that LicensesCollectionManager
 * matches licenses against; any other value gives an empty string.
 */
namespace Zalbevan.SeldeMex.Infrastructure
{
    internal static class DeviceTypeToDeviceName
    {
        internal static string Get(DeviceType deviceType)
        {
            switch (deviceType)
            {
                // The primary type maps to "ZalbevanCt", with no suffix.
                case DeviceType.ZalbevanCtPrimary:
                    return "ZalbevanCt";
                case DeviceType.ZalbevanCtSecondary:
                    return "ZalbevanCtSecondary";
                case DeviceType.ZalbevanLive:
                    return "ZalbevanLive";
                case DeviceType.ZalbevanLiveS:
                    return "ZalbevanLiveS";
            }
            return string.Empty;
        }
    }
}
