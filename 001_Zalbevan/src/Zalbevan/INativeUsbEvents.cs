namespace Zalbevan
{
    using System;

    /// <summary>
    /// USB arrival and removal of Zalbevan devices, reported between StartListening and StopListening.
    /// </summary>
    public interface INativeUsbEvents : IDisposable
    {
        NativeUsbEventsProcessEventHandler DeviceConnected { get; set; }

        NativeUsbEventsProcessEventHandler DeviceDisconnected { get; set; }

        void StartListening();

        void StopListening();
    }
}
