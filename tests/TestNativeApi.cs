namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Test helper: a native layer that records balloon tips and knows no processes.
    /// </summary>
    internal sealed class TestNativeApi : INativeApi, INativeGui, INativeMethods, INativeEvents
    {
        public readonly List<String> BalloonTips = new List<String>();

        public INativeMethods GetNativeMethods() => this;

        public INativeEvents GetNativeEvents() => this;

        public INativeGui GetNativeGui() => this;

        public void ShowBalloonTip(String text, String title, BalloonTipIcon balloonTipIcon) => this.BalloonTips.Add(title + ": " + text);

        public Int32 GetProcessId(String processName) => -1;

        public Boolean IsProcessActive(Int32 processId) => false;

        public void ActivateProcess(Int32 processId)
        {
        }

        public void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
        {
        }

        public event EventHandler<ProcessWatcherEventArgs> ProcessStarted;

        public event EventHandler<ProcessWatcherEventArgs> ProcessExited;

        public event EventHandler<ForegroundWatcherEventArgs> ForegroundChanged;
    }
}
