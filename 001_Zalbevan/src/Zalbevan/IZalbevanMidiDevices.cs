namespace Zalbevan.Midi
{
    using System;

    /// <summary>
    /// Tells which Zalbevan MIDI devices the system has.
    /// </summary>
    public interface IZalbevanMidiDevices
    {
        Boolean IsLoupdeck10DevicePresent();

        Boolean IsLoupdeck15DevicePresent();
    }
}
