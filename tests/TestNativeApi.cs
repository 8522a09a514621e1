namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Test helper: a native layer that records balloon tips and the keys it is asked to send, knows
    /// only the processes it is told of, and reports the power changes that a test raises through
    /// SystemPowerModeChanged.
    /// Test helper: a native layer that records balloon tips and the keys it is asked to send, and knows only the processes it is told of.
    /// </summary>
    internal sealed class TestNativeApi : INativeApi, INativeGui, INativeMethods, INativeEvents, INativeSystemEvents
    {
        public readonly List<String> BalloonTips = new List<String>();

        public readonly List<(VirtualKeyCode, ModifierKey)> Keys = new List<(VirtualKeyCode, ModifierKey)>();

        /// <summary>
        /// The keys asked for by the character they give.
        /// </summary>
        public readonly List<(Char, ModifierKey)> CharKeys = new List<(Char, ModifierKey)>();

        /// <summary>
        /// How often the configuration window was asked to open.
        /// </summary>
        public Int32 ConfigurationWindowOpenings;
        private readonly Dictionary<String, Int32> _processes = new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Makes the process run (an id above 0) or stop (0) and announces it, as the process watcher does.
        /// </summary>
        public void SetProcess(String processName, Int32 processId)
        {
            if (processId > 0)
            {
                this._processes[processName] = processId;
                this.ProcessStarted?.Invoke(this, new ProcessWatcherEventArgs((UInt32)processId, processName));
            }
            else
            {
                this._processes.Remove(processName);
                this.ProcessExited?.Invoke(this, new ProcessWatcherEventArgs(0, processName));
            }
        }

        public INativeMethods GetNativeMethods() => this;

        public INativeEvents GetNativeEvents() => this;

        public INativeGui GetNativeGui() => this;

        public void ShowBalloonTip(String text, String title, BalloonTipIcon balloonTipIcon) => this.BalloonTips.Add(title + ": " + text);

        public Int32 GetProcessId(String processName) => this._processes.TryGetValue(processName, out var processId) ? processId : -1;

        public Boolean IsProcessActive(Int32 processId) => false;

        public void ActivateProcess(Int32 processId)
        {
        }

        public void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
            => this.Keys.Add((virtualKeyCode, modifierKeys));

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public INativeUsbEvents GetNativeUsbEvents() => null;

        public INativeSystemEvents GetNativeSystemEvents() => this;

        public NativeEventsPowerModeEventHandler SystemPowerModeChanged { get; set; }

        public void StartListening()
        {
        }

        public void StopListening()
        {
        }

        public Midi.IZalbevanMidiDevices GetZalbevanMidiDevices() => null;

        public Midi.IMidiDevice GetMidiDevice() => null;

        public String GetCameraRawMainWindowClassName() => null;

        public void OpenConfigurationWindow()
        {
            this.ConfigurationWindowOpenings++;
        }

        public void CloseConfigurationWindow()
        {
        }

        public void StopZalbevan()
        {
        }

        public void SendKeyboardShortcut(Char c, ModifierKey modifierKeys = ModifierKey.None)
        {
            lock (this.CharKeys)
            {
                this.CharKeys.Add((c, modifierKeys));
            }
        }

        public void SendKeyboardEvent(Boolean isPressed, VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
        {
        }

        public void MediaPlayPause()
        {
        }

        public void MediaStop()
        {
        }

        public void MediaNextTrack()
        {
        }

        public void MediaPrevTrack()
        {
        }

        public void MouseButtonDown()
        {
        }

        public void MouseButtonUp()
        {
        }

        public void MouseMove(Int32 dx, Int32 dy)
        {
        }

        public Int32 ShellExecute(String commandLine, out String output, out String error)
        {
            output = "";
            error = "";
            return -1;
        }

        public event EventHandler<ProcessWatcherEventArgs> ProcessStarted;

        public event EventHandler<ProcessWatcherEventArgs> ProcessExited;

        public event EventHandler<ForegroundWatcherEventArgs> ForegroundChanged;

        public readonly List<String> Overlays = new List<String>();

        public INativeOverlay GetNativeOverlay() => new TestOverlay(this.Overlays);

        private sealed class TestOverlay : INativeOverlay
        {
            private readonly List<String> overlays;

            public TestOverlay(List<String> overlays) => this.overlays = overlays;

            public void Show(String text, BitmapImage image, String subText, Int32 durationMilliseconds) => this.overlays.Add(text);
        }
    }
}
