/*
 * Wraps one Windows audio session as a volume-mixer item. The constructor reads the session's
 * identifier, process id and system-sounds flag, loads the name, icon, volume and mute without
 * raising events, and then registers itself for the session's callbacks. Those callbacks re-read
 * volume and mute, or name and icon, from the session and pass them on with raiseEvent true. State
 * changes and disconnects are forwarded to StateChanged and Disconnected subscribers. Close
 * unregisters, disposes and clears Session, after which both update methods return false without
 * touching anything.
 */
namespace Zalbevan.DefaultWinPlugin
{
    using System;
    using System.Threading;
    using NAudio.CoreAudioApi;
    using NAudio.CoreAudioApi.Interfaces;

    public class VolumeMixerApplication : VolumeMixerItem, IAudioSessionEventsHandler
    {
        /// <summary>
        /// Backing field for StateChanged. It is only written through the compare-exchange loops
        /// below, so it stays null until the first handler subscribes.
        /// </summary>
        private EventHandler<VolumeMixerItemEventArgs> StateChangedMulticastDelegate;

        private EventHandler<VolumeMixerItemEventArgs> DisconnectedMulticastDelegate;

        public AudioSessionControl Session { get; private set; }

        public int ProcessId { get; }

        public Boolean IsSystemSounds { get; }

        #region VolumeMixerItem events

        /// <summary>
        /// Custom accessors make subscribing lock-free. Each loop combines the handler into the
        /// value it last read and retries if another thread replaced the field in the meantime, so
        /// no concurrent subscription is lost.
        /// </summary>
        public event EventHandler<VolumeMixerItemEventArgs> StateChanged
        {
            add
            {
                var current = this.StateChangedMulticastDelegate;
                EventHandler<VolumeMixerItemEventArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<VolumeMixerItemEventArgs>)Delegate.Combine(previous, value);
                    // CompareExchange returns the field's value before the swap. If that differs
                    // from previous, another thread won the race and the loop combines again using
                    // the newer value.
                    current = Interlocked.CompareExchange(ref this.StateChangedMulticastDelegate, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                var current = this.StateChangedMulticastDelegate;
                EventHandler<VolumeMixerItemEventArgs> previous;
                do
                {
                    previous = current;
                    // Delegate.Remove returns null once the last handler is removed, which
                    // OnStateChanged treats as having no subscribers.
                    var reduced = (EventHandler<VolumeMixerItemEventArgs>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref this.StateChangedMulticastDelegate, reduced, previous);
                }
                while (current != previous);
            }
        }

        public event EventHandler<VolumeMixerItemEventArgs> Disconnected
        {
            add
            {
                var current = this.DisconnectedMulticastDelegate;
                EventHandler<VolumeMixerItemEventArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<VolumeMixerItemEventArgs>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref this.DisconnectedMulticastDelegate, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                var current = this.DisconnectedMulticastDelegate;
                EventHandler<VolumeMixerItemEventArgs> previous;
                do
                {
                    previous = current;
                    var reduced = (EventHandler<VolumeMixerItemEventArgs>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref this.DisconnectedMulticastDelegate, reduced, previous);
                }
                while (current != previous);
            }
        }

        #endregion

        #region Constructors & finalizers

        /// <summary>
        /// Events are suppressed during construction, and the callback client is registered last.
        /// This means session callbacks can only arrive after Id, Session, ProcessId and the
        /// initial state are set.
        /// </summary>
        public VolumeMixerApplication(AudioSessionControl session)
        {
            this.Id = session.GetSessionInstanceIdentifier;
            this.Session = session;
            this.ProcessId = (Int32)session.GetProcessID;
            this.IsSystemSounds = session.IsSystemSoundsSession;
            _ = this.UpdateDisplayNameAndIcon(raiseEvent: false);
            _ = this.UpdateVolumeAndMute(raiseEvent: false);

            this.Session.RegisterEventClient(this);
        }

        /// <summary>
        /// Setting Session to null makes a second call do nothing. It also makes later
        /// UpdateDisplayNameAndIcon and UpdateVolumeAndMute calls return false.
        /// </summary>
        public override void Close()
        {
            if (this.Session != null)
            {
                try
                {
                    // The client is unregistered before the session is disposed. If unregistering
                    // throws, the finally block still runs, but the exception propagates and
                    // Session keeps its value.
                    this.Session.UnRegisterEventClient(this);
                    try
                    {
                        this.Session.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, "VolumeMixerApplication.Close: Error disposing session");
                    }
                }
                finally
                {
                    GC.SuppressFinalize(this.Session);
                }
                this.Session = null;
            }
        }

        #endregion

        #region General implementation

        protected override void SetVolumeInternal(Single volume) => this.Session.SimpleAudioVolume.Volume = volume;

        protected override void SetMuteInternal(Boolean mute) => this.Session.SimpleAudioVolume.Mute = mute;

        /// <summary>
        /// Returns true when a name and icon were produced and handed on, and false when Session is
        /// null or any step threw. Names are tried in this order: the session name (resolved
        /// through ResourceFile when it can be extracted), then the process's main window title,
        /// then the native application's name, then the process id. For example, process 1234 with
        /// no session name, no window title and no native application gets the name "1234".
        /// </summary>
        private Boolean UpdateDisplayNameAndIcon(Boolean raiseEvent)
        {
            try
            {
                if (this.Session != null)
                {
                    var displayName = this.Session.DisplayName;

                    if (!String.IsNullOrEmpty(displayName) && ResourceFile.TryExtractString(displayName, out var extracted))
                    {
                        displayName = extracted;
                    }

                    NativeApplication app = null;
                    if (String.IsNullOrEmpty(displayName))
                    {
                        // Failures in reading the window title are swallowed so the later
                        // fallbacks can still run.
                        try
                        {
                            var title = Win32Process.FromProcessId(this.ProcessId)?.GetMainWindowTitle();
                            if (!title.IsNullOrEmpty())
                            {
                                displayName = title;
                            }
                        }
                        catch { }
                    }

                    if (String.IsNullOrEmpty(displayName))
                    {
                        app = WindowsApplications.GetNativeApplication(this.ProcessId);
                        displayName = app?.DisplayName ?? this.ProcessId.ToString();
                    }

                    if (String.IsNullOrEmpty(displayName))
                    {
                        displayName = "Unknown";
                    }

                    // The icon from the session's IconPath wins. Otherwise the native
                    // application's icon is used, reusing the lookup from the name fallback when
                    // it was already made.
                    var iconData = this.GetIconFromPath(this.Session.IconPath) ?? (app ?? WindowsApplications.GetNativeApplication(this.ProcessId))?.Icon;

                    this.UpdateDisplayNameAndIcon(displayName, iconData, raiseEvent);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "VolumeMixerApplication.UpdateDisplayNameAndIcon: Application = " + this.Id + ", Error = {0}");
            }

            return false;
        }

        /// <summary>
        /// Returns true only when volume and mute were read from the live session and passed on.
        /// </summary>
        private Boolean UpdateVolumeAndMute(Boolean raiseEvent)
        {
            try
            {
                if (this.Session != null)
                {
                    this.UpdateVolumeAndMute(this.Session.SimpleAudioVolume.Volume, this.Session.SimpleAudioVolume.Mute, raiseEvent);
                    return true;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Tracer.Error(ex, $"VolumeMixerApplication.UpdateVolumeAndMute(): Error: 0x{(UInt32)ex.ErrorCode:X}, Application = {this.Id}");
                // For this one COM error code, the session is closed. Other COM errors and all
                // other exceptions are only logged.
                if (ex.ErrorCode == unchecked((Int32)0x80070490))
                {
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "VolumeMixerApplication.UpdateVolumeAndMute: Application = " + this.Id + ", Error = {0}");
            }

            return false;
        }

        #endregion

        #region IAudioSessionEventsHandler

        /// <summary>
        /// The volume and mute arguments are ignored. Both values are re-read from
        /// SimpleAudioVolume instead.
        /// </summary>
        public void OnVolumeChanged(Single volume, Boolean mute) => this.UpdateVolumeAndMute(raiseEvent: true);

        public void OnDisplayNameChanged(String displayName) => this.UpdateDisplayNameAndIcon(raiseEvent: true);

        public void OnIconPathChanged(String iconPath) => this.UpdateDisplayNameAndIcon(raiseEvent: true);

        /// <summary>
        /// Per-channel volume changes are not tracked. Only the session-wide volume from
        /// OnVolumeChanged is used.
        /// </summary>
        public void OnChannelVolumeChanged(UInt32 channelCount, IntPtr newVolumes, UInt32 channelIndex)
        {
        }

        public void OnGroupingParamChanged(ref Guid groupingId)
        {
        }

        public void OnStateChanged(AudioSessionState state)
        {
            Tracer.Verbose($"VolumeMixerApplication.OnStateChanged: {state}, Application = {this.Id}");

            // Reading the field into a local means a concurrent unsubscribe between the null check
            // and the call cannot leave a null delegate to invoke.
            var stateChangedHandler = this.StateChangedMulticastDelegate;
            if (stateChangedHandler is null)
            {
                return;
            }

            Helpers.BeginInvoke(stateChangedHandler, this, new VolumeMixerItemEventArgs(this.Id, this.DisplayName, this.Icon, this.Volume, this.Mute));
        }

        public void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason)
        {
            Tracer.Trace(String.Format("Volume Mixer: Application.OnSessionDisconnected, Reason = {0}, Application ID = {1}", disconnectReason, this.Id));

            // The session is released before subscribers are notified. The event then carries the
            // item's last stored name, icon, volume and mute.
            this.Close();

            var disconnectedHandler = this.DisconnectedMulticastDelegate;
            if (disconnectedHandler is null)
            {
                return;
            }

            Helpers.BeginInvoke(disconnectedHandler, this, new VolumeMixerItemEventArgs(this.Id, this.DisplayName, this.Icon, this.Volume, this.Mute));
        }

        #endregion
    }
}
