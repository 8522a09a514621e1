namespace Zalbevan.Midi
{
    using System;

    /// <summary>
    /// Finds the MIDI consoles among the MIDI inputs of Windows (winmm), by the product name each
    /// reports: "Zalbevan" for version 1.0 and "Zalbevan+" for version 1.5.
    /// </summary>
    public class ZalbevanMidiDevices : IZalbevanMidiDevices
    {
        public const String Zalbevan10DeviceName = "Zalbevan";

        public const String Zalbevan15DeviceName = "Zalbevan+";

        public Boolean IsLoupdeck10DevicePresent() => MidiDevice.FindInput(Zalbevan10DeviceName) >= 0;

        public Boolean IsLoupdeck15DevicePresent() => MidiDevice.FindInput(Zalbevan15DeviceName) >= 0;
    }
}
