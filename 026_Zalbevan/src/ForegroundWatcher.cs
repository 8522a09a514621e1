namespace Zalbevan
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Raises ForegroundChanged when another window comes to the front, through a Windows event hook.
    /// The hook calls back on the thread that started the watcher, which needs a message loop.
    /// </summary>
    public class ForegroundWatcher
    {
        private delegate void WinEventProc(IntPtr hWinEventHook, UInt32 @event, IntPtr hwnd, Int32 idObject, Int32 idChild, UInt32 dwEventThread, UInt32 dwmsEventTime);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(UInt32 eventMin, UInt32 eventMax, IntPtr hmodWinEventProc, WinEventProc lpfnWinEventProc, UInt32 idProcess, UInt32 idThread, UInt32 dwFlags);

        [DllImport("user32.dll")]
        private static extern Boolean UnhookWinEvent(IntPtr hWinEventHook);

        [DllImport("user32.dll")]
        private static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, out UInt32 lpdwProcessId);

        private const UInt32 EVENT_SYSTEM_FOREGROUND = 3;
        private const UInt32 WINEVENT_OUTOFCONTEXT = 0;

        // Held in a field so the garbage collector keeps the callback that Windows calls.
        private WinEventProc _winEventProc;

        private IntPtr _hook = IntPtr.Zero;

        public event EventHandler<ForegroundWatcherEventArgs> ForegroundChanged;

        public void Start()
        {
            this.Stop();
            try
            {
                this._winEventProc = this.OnWinEvent;
                this._hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, this._winEventProc, 0, 0, WINEVENT_OUTOFCONTEXT);
                if (this._hook == IntPtr.Zero)
                {
                    Tracer.Warning("Cannot set foreground event hook");
                    return;
                }

                Tracer.Trace("Foreground watcher started");
            }
            catch (Exception ex)
            {
                Tracer.Warning("Error starting foreground watcher", ex);
            }
        }

        public void Stop()
        {
            if (this._hook == IntPtr.Zero)
            {
                return;
            }

            UnhookWinEvent(this._hook);
            this._hook = IntPtr.Zero;
            Tracer.Trace("Foreground watcher stopped");
        }

        private void OnWinEvent(IntPtr hWinEventHook, UInt32 @event, IntPtr hwnd, Int32 idObject, Int32 idChild, UInt32 dwEventThread, UInt32 dwmsEventTime)
        {
            var threadId = GetWindowThreadProcessId(hwnd, out var processId);
            this.ForegroundChanged?.Invoke(this, new ForegroundWatcherEventArgs(hwnd, processId, threadId));
        }
    }
}
