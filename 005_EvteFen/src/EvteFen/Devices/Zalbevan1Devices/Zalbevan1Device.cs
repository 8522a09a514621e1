// MIDI mapping of the first console (both status kinds on any channel):
// - a button is a note: note on with velocity > 0 = pressed, note on with velocity 0 or note off =
//   released; the control id is the note number;
// - a dial or encoder turn is a control change with a relative value: 1..63 = that many clicks
//   clockwise, 65..127 = (128 - value) clicks counter-clockwise; the control id is the controller
//   number;
// - an LED is switched by sending a note on, channel 1, to the LED's note (its Zalbevan1Led value):
//   velocity 127 = on, 0 = off.
// Control ids are DeviceControlCode values as they stand (dials 1..7, DialDown 11, Fn1 12, Fn2 13).
namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;

    using Zalbevan.Midi;

    /// <summary>
    /// The first console, a MIDI device found and opened through the native layer by the product
    /// name of its ports: "Zalbevan" (1.0) or "Zalbevan+" (1.5).
    /// </summary>
    public class Zalbevan1Device : ZalbevanDevice
    {
        private const String Zalbevan10ProductName = "Zalbevan";

        private const String Zalbevan15ProductName = "Zalbevan+";

        private const Byte NoteOff = 0x80;

        private const Byte NoteOn = 0x90;

        private const Byte ControlChange = 0xB0;

        private readonly INativeApi _nativeApi;

        private IMidiDevice _midiDevice;

        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;

        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;

        public Zalbevan1Device(INativeApi nativeApi)
        {
            this._nativeApi = nativeApi;

            this.Type = DeviceType.Zalbevan1;

            // MIDI reports neither firmware nor serial number.
            this.FirmwareVersionString = String.Empty;
            this.SerialNumberString = String.Empty;
        }

        /// <summary>
        /// MIDI does not tell the sub-type, so it stays NotSet.
        /// </summary>
        public Zalbevan1DeviceSubType SubType => Zalbevan1DeviceSubType.NotSet;

        /// <summary>
        /// The system has a Zalbevan MIDI input, 1.0 or 1.5.
        /// </summary>
        public Boolean IsConnected => this.GetPresentProductName() != null;

        /// <summary>
        /// The device is open.
        /// </summary>
        public Boolean IsReady => this._midiDevice != null;

        /// <summary>
        /// Opens the MIDI ports of the device present (1.5 before 1.0); its product name becomes
        /// the device id. Throws when no device is present or it can't be opened.
        /// </summary>
        public void Open()
        {
            this.Close();

            var productName = this.GetPresentProductName() ?? throw new InvalidOperationException("No Zalbevan1 MIDI device is present.");

            var midiDevice = this._nativeApi.GetMidiDevice();
            midiDevice.ShortMessageReceived += this.OnShortMessageReceived;

            if (!midiDevice.Open(productName))
            {
                midiDevice.ShortMessageReceived -= this.OnShortMessageReceived;
                throw new InvalidOperationException($"Cannot open MIDI device '{productName}'.");
            }

            this._midiDevice = midiDevice;
            this.DeviceId = productName;
        }

        public void Close()
        {
            var midiDevice = this._midiDevice;
            if (midiDevice != null)
            {
                this._midiDevice = null;

                midiDevice.ShortMessageReceived -= this.OnShortMessageReceived;
                midiDevice.Close();
            }
        }

        /// <summary>
        /// Does nothing when the device is not open.
        /// </summary>
        public void SwitchLed(Zalbevan1Led led, Boolean state) => this._midiDevice?.Send(NoteOn, (Byte)led, state ? (Byte)127 : (Byte)0);

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                this.Close();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Null when none is present or the native layer can't tell (e.g. no winmm on this
        /// system).
        /// </summary>
        private String GetPresentProductName()
        {
            try
            {
                var midiDevices = this._nativeApi.GetZalbevanMidiDevices();
                if (midiDevices == null)
                {
                    return null;
                }

                if (midiDevices.IsLoupdeck15DevicePresent())
                {
                    return Zalbevan15ProductName;
                }

                if (midiDevices.IsLoupdeck10DevicePresent())
                {
                    return Zalbevan10ProductName;
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Cannot look for Zalbevan1 MIDI devices");
            }

            return null;
        }

        private void OnShortMessageReceived(Byte status, Byte data1, Byte data2)
        {
            switch (status & 0xF0)
            {
                case NoteOn:
                    this.ButtonEvent?.Invoke(this, new DeviceButtonEventArgs(data1, data2 > 0));
                    break;

                case NoteOff:
                    this.ButtonEvent?.Invoke(this, new DeviceButtonEventArgs(data1, false));
                    break;

                case ControlChange:
                    // 0 and 64 carry no turn.
                    var clicks = data2 >= 1 && data2 <= 63 ? data2 : data2 >= 65 ? -(128 - data2) : 0;
                    if (clicks != 0)
                    {
                        this.EncoderEvent?.Invoke(this, new DeviceEncoderEventArgs(data1, clicks));
                    }

                    break;
            }
        }
    }
}
