/*
 * Detector tagged as Hid whose start and stop hooks only report success.
 */
namespace EvteFen.Devices
{
    using System;

    public class HidDeviceDetector : DeviceDetector
    {
        #region Constructors

        public HidDeviceDetector(INativeApi nativeApi)
            : base(DeviceDetectorType.Hid, nativeApi)
        {
        }
        #endregion

        #region Protected members

        protected override Boolean OnStart()
        {
            // No native work is done, and this class raises no arrival or departure events.
            return true;
        }

        protected override Boolean OnStop()
        {
            return true;
        }
        #endregion

    }
}
