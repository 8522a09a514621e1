/*
 * Turns several system signals into one callback, SystemPowerModeChanged: true for display on,
 * resume or unlock, and false for display off, screen saver, suspend or lock. StartListening
 * creates a message-only window that registers for console display-state notifications and watches
 * screen saver system commands. It also subscribes to SystemEvents for suspend, resume, lock and
 * unlock, and starts a timer that polls whether the screen saver is running. StopListening undoes
 * these in reverse order, and Dispose calls it once. The callback can therefore run on the timer's
 * thread as well as on others.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Zalbevan
{
    public class NativeSystemEvents : MessageOnlyWindow, INativeSystemEvents, IDisposable
    {
        /// <summary>
        /// Null means no listener, and each signal is then only traced.
        /// </summary>
        public NativeEventsPowerModeEventHandler SystemPowerModeChanged { get; set; }

        private const uint WM_CREATE = 1;
        private const uint WM_DESTROY = 2;

        // power broadcasting messages
        private const uint WM_POWERBROADCAST = 0x0218;

        // device power state message
        private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// The wParam value that marks a change in a registered power setting.
        /// </summary>
        private const uint PBT_POWERSETTINGCHANGE = 0x8013;

        // screensaver changes
        private const uint WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// The low four bits of a WM_SYSCOMMAND wParam are used by the system, so wParam is masked
        /// with 0xFFF0 before comparing.
        /// </summary>
        private const uint SC_SCREENSAVE = 0xF140;

        // SPI_* signal
        private const uint SPI_GETSCREENSAVERRUNNING = 0x0072;

        // POWERBROADCAST_SETTING data structure
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            /// <summary>
            /// Layout of the data lParam points at in a power broadcast. Only Data is read, as a
            /// four-byte value.
            /// </summary>
            public Guid PowerSetting;
            public uint DataLength;
            public uint Data;
        }

        // C# stub for native P/Invoke RegisterPowerSettingNotification
        [DllImport("User32", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification
        (
            IntPtr hRecipient,
            ref Guid PowerSettingGuid,
            UInt32 Flags
        );

        // C# stub for native P/Invoke UnregisterPowerSettingNotification
        [DllImport("User32", SetLastError = true)]
        private static extern bool UnregisterPowerSettingNotification(IntPtr handle);

        // power settings GUID
        IntPtr _nofificationHandle = IntPtr.Zero;
        Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");
        System.Threading.Timer _screenSaverTimer;
        /// <summary>
        /// The last screen saver state the timer reported; only the timer callback reads or writes
        /// it.
        /// </summary>
        bool _isScreenSaverRunning;
        bool isDisposed;

        // C# stub for native P/Invoke SystemParametersInfo
        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo
        (
            uint uiAction,
            uint uiParam,
            ref bool pvParam,
            uint fWinIni
        );

        public void StartListening()
        {
            // A random nine-digit suffix, from 100000000 to 999999998, keeps the window names of
            // separate instances apart.
            string name = string.Format("ZalbevanNativeSystemEventsNotificationsMessageOnlyWindow_{0}", new Random().Next(100000000, 999999999));

            // A failed window is only traced. The timer and SystemEvents still start, but no
            // display-state or screen saver messages will arrive.
            if (!CreateWindow(name))
            {
                Tracer.Error("Cannot create window");
            }

            // Polls the screen saver state every 5 seconds, with the first check after 5 seconds.
            // Only on Windows: elsewhere the user32 call would throw on the timer thread and end the
            // program.
            _screenSaverTimer = Helpers.IsWindows() ? new System.Threading.Timer(OnScreenSaverTimerEvent, null, 5000, 5000) : null;

            try
            {
                // These are static events: StopListening must remove the handlers, or they keep
                // this object alive and still firing.
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
                SystemEvents.SessionSwitch += OnSessionSwitch;
            }
            catch (Exception e)
            {
                Tracer.Trace("Cannot set PowerModeChanged event", e);
            }
        }

        public void StopListening()
        {
            // A timer callback already running can still finish after this and raise the event
            // once more.
            _screenSaverTimer?.Dispose();
            _screenSaverTimer = null;
            
            try
            {
                SystemEvents.SessionSwitch -= OnSessionSwitch;
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            }
            catch (Exception e)
            {
                Tracer.Trace("Cannot unset PowerModeChanged event", e);
            }

            DestroyWindow();
        }

        protected override IntPtr OnWindowProc(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam)
        {
            // WM_CREATE arrives while CreateWindow runs, so registration is done before
            // StartListening goes on. A zero handle means registration failed, and the error code
            // is traced.
            if (WM_CREATE == msg)
            {
                // hack alert:
                // RegisterPowerSettingNotification fails with error message: "A handle to screen saver cannot be used in this operation"
                // That's why we're using the GUID_CONSOLE_DISPLAY_STATE instead GUID_SCREENSAVE_
                _nofificationHandle = RegisterPowerSettingNotification(hWnd, ref GUID_CONSOLE_DISPLAY_STATE, DEVICE_NOTIFY_WINDOW_HANDLE);
                if (IntPtr.Zero == _nofificationHandle)
                    Tracer.Trace(string.Format("RegisterPowerSettingNotification failed with error {0}", Marshal.GetLastWin32Error()));
            }
            else if (WM_DESTROY == msg)
            {
                // Uses the handle from WM_CREATE. If registration failed, the handle is zero, so
                // this call fails and is traced.
                if (false == UnregisterPowerSettingNotification(_nofificationHandle))
                    Tracer.Trace(string.Format("UnregisterPowerSettingNotification failed with error {0}", Marshal.GetLastWin32Error()));
            }
            else if (WM_POWERBROADCAST == msg && PBT_POWERSETTINGCHANGE == wParam.ToUInt32())
            {
                Tracer.Trace("WM_POWERBROADCAST/PBT_POWERSETTINGCHANGE");
                // lParam points at the setting's data. Data 0 reports display off and 1 display
                // on; any other value is ignored.
                POWERBROADCAST_SETTING ps = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
                switch (ps.Data)
                {
                    case 0:
                        Tracer.Trace("Display off");
                        OnSystemPowerModeChanged(false);
                        break;

                    case 1:
                        Tracer.Trace("Display on");
                        OnSystemPowerModeChanged(true);
                        break;
                }

            }
            else if (WM_SYSCOMMAND == msg && SC_SCREENSAVE == (wParam.ToUInt32() & 0xFFF0))
            {
                Tracer.Trace("Screen saver on (wow!)");
                OnSystemPowerModeChanged(false);
            }

            // Every message, whether handled here or not, still goes to the base window procedure.
            return base.OnWindowProc(hWnd, msg, wParam, lParam);
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    Tracer.Trace("PowerModes.Resume");
                    OnSystemPowerModeChanged(true);
                    break;

                case PowerModes.Suspend:
                    Tracer.Trace("PowerModes.Suspend");
                    OnSystemPowerModeChanged(false);
                    break;

                // A status change is only traced and raises no event.
                case PowerModes.StatusChange:
                    Tracer.Trace("PowerModes.StatusChange");
                    break;
            }
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    Tracer.Trace("SessionSwitchReason.SessionLock");
                    OnSystemPowerModeChanged(false);
                    break;

                case SessionSwitchReason.SessionUnlock:
                    Tracer.Trace("SessionSwitchReason.SessionUnlock");
                    OnSystemPowerModeChanged(true);
                    break;
            }
        }

        private void OnSystemPowerModeChanged(bool isResumed)
        {
            SystemPowerModeChanged?.Invoke(isResumed);
        }

        /// <summary>
        /// Reports only on changes. While marked running, a failed query or a not-running answer
        /// reports on once. While marked not running, only a successful query saying it runs
        /// reports off. So several polls in a row that find it running raise a single event.
        /// </summary>
        private void OnScreenSaverTimerEvent(object state)
        {
            bool isScreenSaverRunning = false;
            bool gotState = SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref isScreenSaverRunning, 0);

            if (_isScreenSaverRunning)
            {
                if (false == gotState || false == isScreenSaverRunning)
                {
                    Tracer.Trace("Screen saver off");
                    _isScreenSaverRunning = false;
                    OnSystemPowerModeChanged(true);
                }
            }
            else
            {
                if (false == _isScreenSaverRunning && true == gotState && true == isScreenSaverRunning)
                {
                    Tracer.Trace("Screen saver on");
                    _isScreenSaverRunning = true;
                    OnSystemPowerModeChanged(false);
                }
            }
        }

        /// <summary>
        /// Runs StopListening only the first time, whether called from Dispose or from the
        /// finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                StopListening();
                isDisposed = true;
            }
        }

        ~NativeSystemEvents()
        {
            Dispose(false);
        }

        public new void Dispose()
        {
            // Base disposal runs first, then StopListening, which destroys the window. The
            // finalizer is suppressed after both.
            base.Dispose();
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
