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
            var nativeEvents = nativeApi?.GetNativeEvents();
            if (nativeEvents != null)
            {
                nativeEvents.ProcessStarted += (s, e) => this.OnProcessEvent(e.ProcessName, this.ApplicationStarted);
                nativeEvents.ProcessExited += (s, e) => this.OnProcessEvent(e.ProcessName, this.ApplicationStopped);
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

        //#######################################################################

        public Boolean IsRunning() => this.GetProcessId() > 0;

        public Boolean IsActive()
        {
            var processId = this.GetProcessId();
            return processId > 0 && this.NativeApi.GetNativeMethods().IsProcessActive(processId);
        }

        /// <summary>
        /// Brings the application to the front; false when it does not run.
        /// </summary>
        public Boolean Activate()
        {
            var processId = this.GetProcessId();
            if (processId <= 0)
            {
                return false;
            }

            this.NativeApi.GetNativeMethods().ActivateProcess(processId);
            return true;
        }

        public void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
            => this.NativeApi.GetNativeMethods().SendKeyboardShortcut(virtualKeyCode, modifierKeys);

        public void SendKeyboardShortcut(KeyboardKey keyboardKey)
            => this.SendKeyboardShortcut(keyboardKey.VirtualKeyCode, keyboardKey.ModifierKey);

        //#######################################################################

        private String[] GetNames() => Helpers.IsMacintosh() ? this.GetBundleNames() : this.GetProcessNames();

        private Int32 GetProcessId()
        {
            var nativeMethods = this.NativeApi?.GetNativeMethods();
            return nativeMethods == null ? -1 : this.GetNames().Select(nativeMethods.GetProcessId).FirstOrDefault(id => id > 0);
        }

        private void OnProcessEvent(String processName, EventHandler<ClientApplicationChangedEventArgs> handler)
        {
            if (this.GetNames().Any(name => name.EqualsNoCase(processName)))
            {
                this._wasActive = this.IsActive();
                handler?.Invoke(this, new ClientApplicationChangedEventArgs(this._wasActive, this.IsRunning()));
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
    }
}
