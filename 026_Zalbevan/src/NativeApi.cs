using System;
using Zalbevan.Midi;

namespace Zalbevan
{
    /// <summary>
    /// Owns the two watchers that every NativeEvents it hands out shares. The other getters build a
    /// new object per call, except GetNativeGui, which returns the instance given to the
    /// constructor. Elsewhere than Windows, USB events and MIDI come from Linux's device directories.
    /// </summary>
    public class NativeApi : INativeApi, IDisposable
    {
        private INativeGui _nativeGui;
        private ProcessWatcher _processWatcher;
        private ForegroundWatcher _foregroundWatcher;
        private bool _isDisposed;

        public NativeApi(INativeGui nativeGui)
        {
            _nativeGui = nativeGui;
            _processWatcher = new ProcessWatcher();
            _foregroundWatcher = new ForegroundWatcher();
        }

        /// <summary>
        /// Both watchers are started and stopped here, so events from GetNativeEvents only flow
        /// between Start and Stop.
        /// </summary>
        public void Start()
        {
            _processWatcher.Start();
            _foregroundWatcher.Start();
        }

        public void Stop()
        {
            _foregroundWatcher.Stop();
            _processWatcher.Stop();
        }

        public IZalbevanMidiDevices GetZalbevanMidiDevices()
        {
            return Helpers.IsWindows() ? new ZalbevanMidiDevices() : new AlsaMidiDevices();
        }

        public IMidiDevice GetMidiDevice()
        {
            return Helpers.IsWindows() ? new MidiDevice() : new AlsaMidiDevice();
        }

        public INativeMethods GetNativeMethods()
        {
            return new NativeMethods();
        }

        public INativeEvents GetNativeEvents()
        {
            return new NativeEvents(_processWatcher, _foregroundWatcher);
        }

        public INativeUsbEvents GetNativeUsbEvents()
        {
            return Helpers.IsWindows() ? new NativeUsbEvents() : new LinuxUsbEvents();
        }

        public INativeSystemEvents GetNativeSystemEvents()
        {
            return new NativeSystemEvents();
        }

        public INativeGui GetNativeGui()
        {
            return _nativeGui;
        }

        public INativeOverlay GetNativeOverlay()
        {
            return new NativeOverlay();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // Only an explicit Dispose stops the watchers, and the flag makes a second call do
                // nothing.
                if (disposing)
                {
                    Stop();
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        // No class of the raw editor's main window is known: the plug-in finds it as a standard dialog.
        public string GetCameraRawMainWindowClassName()
        {
            return null;
        }
    }
}
