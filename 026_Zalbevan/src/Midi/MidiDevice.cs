namespace Zalbevan.Midi
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A MIDI device reached through Windows' MIDI ports (winmm): the input port and the output
    /// port that carry the product name it is opened with.
    /// </summary>
    public class MidiDevice : IMidiDevice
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

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MIDIOUTCAPS
        {
            public UInt16 wMid;
            public UInt16 wPid;
            public UInt32 vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String szPname;
            public UInt16 wTechnology;
            public UInt16 wVoices;
            public UInt16 wNotes;
            public UInt16 wChannelMask;
            public UInt32 dwSupport;
        }

        private delegate void MidiInProc(IntPtr hMidiIn, UInt32 wMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiInGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 midiInGetDevCaps(UIntPtr uDeviceID, ref MIDIINCAPS caps, UInt32 cbMidiInCaps);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiInOpen(out IntPtr lphMidiIn, UInt32 uDeviceID, MidiInProc dwCallback, IntPtr dwInstance, UInt32 dwFlags);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiInStart(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiInStop(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiInReset(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiInClose(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 midiOutGetDevCaps(UIntPtr uDeviceID, ref MIDIOUTCAPS caps, UInt32 cbMidiOutCaps);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiOutOpen(out IntPtr lphMidiOut, UInt32 uDeviceID, IntPtr dwCallback, IntPtr dwInstance, UInt32 dwFlags);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiOutShortMsg(IntPtr hMidiOut, UInt32 dwMsg);

        [DllImport("winmm.dll")]
        private static extern UInt32 midiOutClose(IntPtr hMidiOut);

        private const UInt32 MMSYSERR_NOERROR = 0;

        private const UInt32 CALLBACK_NULL = 0x00000000;

        private const UInt32 CALLBACK_FUNCTION = 0x00030000;

        /// <summary>
        /// The input callback's message for a received short message; its first parameter packs
        /// status, data1 and data2 into its three low bytes.
        /// </summary>
        private const UInt32 MIM_DATA = 0x3C3;

        private IntPtr _midiIn = IntPtr.Zero;

        private IntPtr _midiOut = IntPtr.Zero;

        /// <summary>
        /// Held here so the collector does not free the callback while winmm still calls it.
        /// </summary>
        private MidiInProc _midiInProc;

        public event Action<Byte, Byte, Byte> ShortMessageReceived;

        public Boolean Open(String productName)
        {
            this.Close();

            var inputId = FindInput(productName);
            if (inputId < 0)
            {
                Tracer.Error($"No MIDI input '{productName}'");
                return false;
            }

            this._midiInProc = this.OnMidiIn;

            if (midiInOpen(out this._midiIn, (UInt32)inputId, this._midiInProc, IntPtr.Zero, CALLBACK_FUNCTION) != MMSYSERR_NOERROR)
            {
                Tracer.Error($"Cannot open MIDI input '{productName}'");
                this._midiIn = IntPtr.Zero;
                return false;
            }

            if (midiInStart(this._midiIn) != MMSYSERR_NOERROR)
            {
                Tracer.Error($"Cannot start MIDI input '{productName}'");
                this.Close();
                return false;
            }

            // Without an output port the device still reports its controls; only Send does nothing.
            var outputId = FindOutput(productName);
            if (outputId < 0 || midiOutOpen(out this._midiOut, (UInt32)outputId, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL) != MMSYSERR_NOERROR)
            {
                Tracer.Error($"Cannot open MIDI output '{productName}'");
                this._midiOut = IntPtr.Zero;
            }

            return true;
        }

        public void Close()
        {
            if (this._midiIn != IntPtr.Zero)
            {
                midiInStop(this._midiIn);
                midiInReset(this._midiIn);
                midiInClose(this._midiIn);
                this._midiIn = IntPtr.Zero;
            }

            if (this._midiOut != IntPtr.Zero)
            {
                midiOutClose(this._midiOut);
                this._midiOut = IntPtr.Zero;
            }
        }

        public void Send(Byte status, Byte data1, Byte data2)
        {
            if (this._midiOut != IntPtr.Zero)
            {
                midiOutShortMsg(this._midiOut, status | ((UInt32)data1 << 8) | ((UInt32)data2 << 16));
            }
        }

        private void OnMidiIn(IntPtr hMidiIn, UInt32 wMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
        {
            if (wMsg == MIM_DATA)
            {
                var message = (UInt32)dwParam1.ToInt64();
                this.ShortMessageReceived?.Invoke((Byte)message, (Byte)(message >> 8), (Byte)(message >> 16));
            }
        }

        internal static Int32 FindInput(String productName)
        {
            var count = midiInGetNumDevs();
            for (UInt32 i = 0; i < count; i++)
            {
                var caps = new MIDIINCAPS();
                if (midiInGetDevCaps(new UIntPtr(i), ref caps, (UInt32)Marshal.SizeOf(typeof(MIDIINCAPS))) == MMSYSERR_NOERROR
                    && caps.szPname.Trim().EqualsNoCase(productName))
                {
                    return (Int32)i;
                }
            }

            return -1;
        }

        private static Int32 FindOutput(String productName)
        {
            var count = midiOutGetNumDevs();
            for (UInt32 i = 0; i < count; i++)
            {
                var caps = new MIDIOUTCAPS();
                if (midiOutGetDevCaps(new UIntPtr(i), ref caps, (UInt32)Marshal.SizeOf(typeof(MIDIOUTCAPS))) == MMSYSERR_NOERROR
                    && caps.szPname.Trim().EqualsNoCase(productName))
                {
                    return (Int32)i;
                }
            }

            return -1;
        }
    }
}
