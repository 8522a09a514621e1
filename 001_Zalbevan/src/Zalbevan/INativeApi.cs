namespace Zalbevan
{
    using System;

    /// <summary>
    /// The native layer as the core and the plug-ins reach it.
    /// </summary>
    public interface INativeApi
    {
        /// <summary>
        /// Starts the process and foreground watchers whose events GetNativeEvents hands out.
        /// </summary>
        void Start();

        void Stop();

        INativeMethods GetNativeMethods();

        INativeEvents GetNativeEvents();

        INativeGui GetNativeGui();

        INativeUsbEvents GetNativeUsbEvents();

        INativeSystemEvents GetNativeSystemEvents();

        Midi.IZalbevanMidiDevices GetZalbevanMidiDevices();

        Midi.IMidiDevice GetMidiDevice();

        /// <summary>
        /// The window class of the raw photo editor's main window (Photoshop's Camera Raw); null when not known.
        /// </summary>
        String GetCameraRawMainWindowClassName();

        /// <summary>
        /// The overlay that shows a short message over the screen.
        /// </summary>
        INativeOverlay GetNativeOverlay();
    }
}
