namespace Zalbevan
{
    using System;
    using System.Linq;

    /// <summary>
    /// The desktop application that a plug-in drives, found by its process names (Windows) or bundle
    /// names (macOS). Its events follow the native layer's process and foreground events.
    /// </summary>
    public abstract class ClientApplication
    {
        public event EventHandler<ClientApplicationChangedEventArgs> ApplicationStarted;

        public event EventHandler<ClientApplicationChangedEventArgs> ApplicationStopped;

        public event EventHandler<ClientApplicationChangedEventArgs> ApplicationActivated;

        public event EventHandler<ClientApplicationChangedEventArgs> ApplicationDeactivated;

        public Plugin Plugin { get; private set; }

        protected INativeApi NativeApi { get; private set; }

        /// <summary>
        /// Joins the application to its plug-in and starts following the native events.
        /// </summary>
        internal void Initialize(Plugin plugin, INativeApi nativeApi)
        {
            this.Plugin = plugin;
            this.NativeApi = nativeApi;
            this._isRunning = this.IsRunning();
            var nativeEvents = nativeApi?.GetNativeEvents();
            if (nativeEvents != null)
            {
                nativeEvents.ProcessStarted += (s, e) => this.OnProcessEvent(e, true);
                nativeEvents.ProcessExited += (s, e) => this.OnProcessEvent(e, false);
                nativeEvents.ForegroundChanged += (s, e) => this.OnForegroundChanged();
            }
        }

        //#######################################################################

        public virtual String GetDisplayName() => this.Plugin?.Name;

        protected virtual String GetProcessName() => null;

        /// <summary>
        /// The process names of the application, without extension; by default the one GetProcessName gives.
        /// </summary>
        protected virtual String[] GetProcessNames() => this.GetProcessName() is String name ? new[] { name } : new String[0];

        protected virtual String GetBundleName() => null;

        protected virtual String[] GetBundleNames() => this.GetBundleName() is String name ? new[] { name } : new String[0];

        /// <summary>
        /// The path of the application's executable, to start it; null when unknown.
        /// </summary>
        protected virtual String GetExecutablePath() => null;

        public virtual ClientApplicationStatus GetApplicationStatus() => this.IsRunning() ? ClientApplicationStatus.Running : ClientApplicationStatus.Installed;

        //#######################################################################

        public Boolean IsRunning() => this.GetProcessId() > 0;

        public Boolean IsActive()
        {
            var processId = this.GetProcessId();
            return processId > 0 && this.NativeApi.GetNativeMethods().IsProcessActive(processId);
        }

        /// <summary>
        /// Brings the application to the front, when it runs.
        /// </summary>
        public virtual void Activate()
        {
            var processId = this.GetProcessId();
            if (processId > 0)
            {
                this.NativeApi.GetNativeMethods().ActivateProcess(processId);
            }
        }

        public void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
            => this.NativeApi.GetNativeMethods().SendKeyboardShortcut(virtualKeyCode, modifierKeys);

        public void SendKeyboardShortcut(KeyboardKey keyboardKey)
            => this.SendKeyboardShortcut(keyboardKey.VirtualKeyCode, keyboardKey.ModifierKey);

        public void SendKeyboardShortcut(KeyboardShortcut keyboardShortcut) => this.SendKeyboardShortcut(keyboardShortcut.KeyboardKey1);

        /// <summary>
        /// Presses the key that gives the character on the current keyboard layout.
        /// </summary>
        public void SendKeyboardShortcut(Char c, ModifierKey modifierKeys = ModifierKey.None)
            => this.NativeApi.GetNativeMethods().SendKeyboardShortcut(c, modifierKeys);

        public void SendKey(Char keyChar, ModifierKey modifierKeys = ModifierKey.None) => this.SendKeyboardShortcut(keyChar, modifierKeys);

        //#######################################################################

        private String[] GetNames() => Helpers.IsMacintosh() ? this.GetBundleNames() : this.GetProcessNames();

        private Int32 GetProcessId()
        {
            var nativeMethods = this.NativeApi?.GetNativeMethods();
            return nativeMethods == null ? -1 : this.GetNames().Select(nativeMethods.GetProcessId).FirstOrDefault(id => id > 0);
        }

        /// <summary>
        /// The first process of the application starts it, and the end of its last process (the
        /// first end seen when several end at once) stops it; the other processes are its instances.
        /// </summary>
        private void OnProcessEvent(ProcessWatcherEventArgs e, Boolean started)
        {
            if (this.GetNames().Any(name => name.EqualsNoCase(e.ProcessName)))
            {
                this._wasActive = this.IsActive();
                var isRunning = this.IsRunning();
                var handler = started ? (this._isRunning ? this.ApplicationInstanceStarted : this.ApplicationStarted)
                    : (isRunning || !this._isRunning ? this.ApplicationInstanceStopped : this.ApplicationStopped);
                this._isRunning = isRunning || started;
                handler?.Invoke(this, new ClientApplicationChangedEventArgs(this._wasActive, isRunning, (Int32)e.ProcessId));
            }
        }

        private void OnForegroundChanged()
        {
            var isActive = this.IsActive();
            if (isActive != this._wasActive)
            {
                this._wasActive = isActive;
                (isActive ? this.ApplicationActivated : this.ApplicationDeactivated)?.Invoke(this, new ClientApplicationChangedEventArgs(isActive, this.IsRunning()));
            }
        }

        private Boolean _wasActive;

        private Boolean _isRunning;

        //#######################################################################

        /// <summary>
        /// Raised when a further process of the running application starts.
        /// </summary>
        public event EventHandler<ClientApplicationChangedEventArgs> ApplicationInstanceStarted;

        /// <summary>
        /// Raised when a process of the application ends while another one still runs.
        /// </summary>
        public event EventHandler<ClientApplicationChangedEventArgs> ApplicationInstanceStopped;
    }
}
