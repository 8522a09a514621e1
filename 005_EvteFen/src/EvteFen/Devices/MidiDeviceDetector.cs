/*
 * Detector tagged as Midi; OnStart and OnStop return true without touching the native API or
 * raising events.
 */
namespace EvteFen.Devices
{
    using System;

    public class MidiDeviceDetector : DeviceDetector
    {
        public MidiDeviceDetector(INativeApi nativeApi)
            : base(DeviceDetectorType.Midi, nativeApi)
        {
        }

        protected override Boolean OnStart()
        {
            return true;
        }

        protected override Boolean OnStop()
        {
            return true;
        }
    }
}
