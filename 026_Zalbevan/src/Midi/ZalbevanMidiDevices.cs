namespace Zalbevan.Midi
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Finds the MIDI consoles among the MIDI inputs of Windows (winmm), by the product name each
    /// reports: "Zalbevan" for version 1.0 and "Zalbevan+" for version 1.5.
    /// </summary>
    public class ZalbevanMidiDevices : IZalbevanMidiDevices
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MIDIINCAPS
        {
            public UInt16 wMid;
            public UInt16 wPid;
            public UInt32 vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String szPname;
            public UInt32 dwSupport;
        }

        [DllImport("winmm.dll")]
        private static extern UInt32 midiInGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 midiInGetDevCaps(UIntPtr uDeviceID, ref MIDIINCAPS caps, UInt32 cbMidiInCaps);

        private const UInt32 MMSYSERR_NOERROR = 0;

        public const String Zalbevan10DeviceName = "Zalbevan";

        public const String Zalbevan15DeviceName = "Zalbevan+";

        public Boolean IsLoupdeck10DevicePresent() => IsMidiInputPresent(Zalbevan10DeviceName);

        public Boolean IsLoupdeck15DevicePresent() => IsMidiInputPresent(Zalbevan15DeviceName);

        private static Boolean IsMidiInputPresent(String productName)
        {
            var count = midiInGetNumDevs();
            for (UInt32 i = 0; i < count; i++)
            {
                var caps = new MIDIINCAPS();
                if (midiInGetDevCaps(new UIntPtr(i), ref caps, (UInt32)Marshal.SizeOf(typeof(MIDIINCAPS))) == MMSYSERR_NOERROR
                    && caps.szPname.Trim().EqualsNoCase(productName))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
