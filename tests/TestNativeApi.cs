namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Test helper: a native layer that records balloon tips and keys, and knows only the processes it is told run.
    /// </summary>
    internal sealed class TestNativeApi : INativeApi, INativeGui, INativeMethods, INativeEvents
    {
        public readonly List<String> BalloonTips = new List<String>();

        public readonly List<String> RunningProcesses = new List<String>();

        public readonly List<String> Keys = new List<String>();

        public INativeMethods GetNativeMethods() => this;

        public INativeEvents GetNativeEvents() => this;

        public INativeGui GetNativeGui() => this;

        public void ShowBalloonTip(String text, String title, BalloonTipIcon balloonTipIcon) => this.BalloonTips.Add(title + ": " + text);

        public Int32 GetProcessId(String processName) => this.RunningProcesses.Contains(processName) ? 1 : -1;

        public Boolean IsProcessActive(Int32 processId) => false;

        public void ActivateProcess(Int32 processId)
        {
        }

        public void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None) => this.Keys.Add(modifierKeys + "+" + virtualKeyCode);

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public INativeUsbEvents GetNativeUsbEvents() => null;

        public INativeSystemEvents GetNativeSystemEvents() => null;

        public Midi.IZalbevanMidiDevices GetZalbevanMidiDevices() => null;

        public Midi.IMidiDevice GetMidiDevice() => null;

        public void OpenConfigurationWindow()
        {
        }

        public void CloseConfigurationWindow()
        {
        }

        public void StopZalbevan()
        {
        }

        public void SendKeyboardShortcut(Char c, ModifierKey modifierKeys = ModifierKey.None)
        {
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
    }
}
