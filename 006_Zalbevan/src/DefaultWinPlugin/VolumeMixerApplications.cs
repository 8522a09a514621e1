/*
 * Keeps a live list of the audio sessions on one Windows audio endpoint, either input or output.
 * Each session is held as a VolumeMixerApplication in a case-insensitive map keyed by the session
 * instance identifier, and the class passes on each one's property and volume events. Opening
 * either binds a fixed MMDevice or follows the matching default device of a VolumeMixerDevices
 * source, and swaps devices when that default changes. Session creation, state changes and
 * disconnects all restart a 250 ms one-shot timer, so a burst of notifications collapses into one
 * rescan. That rescan compares the live sessions against the map and, together with the
 * _switchCleared flag, decides whether ApplicationsChanged is raised.
 */
namespace Zalbevan.DefaultWinPlugin
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Timers;

    using Zalbevan.DefaultWinPlugin.Internal;

    using NAudio.CoreAudioApi;
    using NAudio.CoreAudioApi.Interfaces;

    public class VolumeMixerApplications : IDisposable
    {
        /// <summary>
        /// The timer's Elapsed handler runs on a thread-pool thread while callers read through
        /// GetAll and GetOne, so this map is used from more than one thread.
        /// </summary>
        private readonly ConcurrentDictionaryNoCase<VolumeMixerApplication> _applications;
        private readonly Timer _delayTimer;
        private VolumeMixerDevices _devices;
        private readonly Boolean _isInputDevice;
        private MMDevice _device;
        /// <summary>
        /// Set when a device switch with raiseEvent dropped at least one application. UpdateDelayed
        /// reads and resets it, so the switch is reported even if the rescan itself finds no
        /// difference.
        /// </summary>
        private Boolean _switchCleared;

        public event EventHandler<EventArgs> ApplicationsChanged;
        public event EventHandler<VolumeMixerItemEventArgs> PropertiesChanged;
        public event EventHandler<VolumeMixerItemEventArgs> VolumeChanged;

        public VolumeMixerApplications(Boolean isInputDevice)
        {
            _applications = new ConcurrentDictionaryNoCase<VolumeMixerApplication>();
            _isInputDevice = isInputDevice;

            // AutoReset false makes it fire once per restart, and Update(true) restarts it. That
            // turns it into a debounce rather than a periodic poll.
            _delayTimer = new Timer(250);
            _delayTimer.AutoReset = false;
            _delayTimer.Elapsed += (s, e) => this.UpdateDelayed();
        }

        public void Open(MMDevice device)
            => this.SetDevice(device, false);

        public void Open(VolumeMixerDevices devices)
        {
            _devices = devices;
            // The initial load passes raiseEvent false, so the sessions are read at once and no
            // ApplicationsChanged is raised for them.
            this.SetDevice(_devices.GetDefaultDevice(_isInputDevice), false);
            _devices.DefaultDeviceChanged += this.OnDefaultDeviceChanged;
        }

        public void Close()
        {
            // Stopping the timer first cancels a pending rescan. Closing then drops the device and
            // every application without raising ApplicationsChanged.
            _delayTimer.Enabled = false;
            this.SetDevice(null, false);
            if (_devices != null)
            {
                _devices.DefaultDeviceChanged -= this.OnDefaultDeviceChanged;
                _devices = null;
            }
        }

        /// <summary>
        /// Refresh uses the debounced path, so its ApplicationsChanged arrives at least 250 ms
        /// later on the timer thread, and only if the sessions differ or a switch is pending.
        /// </summary>
        public void Refresh()
            => this.Update(true);

        /// <summary>
        /// Unhooks and clears the old device before binding the new one, so no session of the old
        /// endpoint stays in the map after a switch.
        /// </summary>
        private void SetDevice(MMDevice device, Boolean raiseEvent)
        {
            // Unsubscribe previous device events
            if (_device != null)
            {
                try
                {
                    _device.AudioSessionManager.OnSessionCreated -= this.OnSessionCreated;
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "Get Device AudioSessionManager for OnSessionCreated error");
                }

                // Clearing drops every application of the old device; with raiseEvent true the
                // delayed rescan then raises one ApplicationsChanged for the switch, even when
                // no device remains or the new device has no sessions.
                _switchCleared |= raiseEvent && _applications.Keys.Any();
                this.Clear();
                _device = null;
                if (raiseEvent)
                {
                    // The timer is armed here even when no new device follows, so a pending
                    // _switchCleared still produces the event.
                    this.Update(true);
                }
            }

            // Subscribe device events
            if (device != null)
            {
                _device = device;
                // With raiseEvent false the sessions load synchronously. With true this only
                // restarts the timer, which may already be armed from the clear above.
                this.Update(raiseEvent);
                try
                {
                    _device.AudioSessionManager.OnSessionCreated += this.OnSessionCreated;
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "Subscribe AudioSessionManager OnSessionCreated error");
                }
            }
        }

        private void OnDefaultDeviceChanged(Object sender, VolumeMixerDeviceEventArgs e)
        {
            // Default-device changes for the other direction are ignored.
            if (_isInputDevice == e.IsInputDevice)
            {
                this.SetDevice(_devices.GetDefaultDevice(_isInputDevice), true);
            }
        }

        public IEnumerable<VolumeMixerApplication> GetAll()
            => _applications.Values.AsEnumerable();

        /// <summary>
        /// Returns null for an unknown session id.
        /// </summary>
        public VolumeMixerApplication GetOne(String sessionId)
            => _applications.TryGetValue(sessionId, out var application) ? application : null;

        public Boolean TryGetOne(String sessionId, out VolumeMixerApplication application)
            => _applications.TryGetValueSafe(sessionId, out application);

        private void Clear()
        {
            try
            {
                // The keys are copied first so that RemoveApplication can unhook, remove and
                // dispose each application while the map changes. The final Clear then drops
                // anything left.
                var sessionIds = _applications.Keys.ToArray();
                for (var i = 0; i < sessionIds.Length; i++)
                {
                    this.RemoveApplication(sessionIds[i]);
                }

                _applications.Clear();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Clear all error");
            }
        }

        /// <summary>
        /// Returns false only if restarting the timer or the synchronous rescan throws. In the
        /// synchronous case the rescan's changed/unchanged result is discarded and no event is
        /// raised.
        /// </summary>
        private Boolean Update(Boolean raiseEvent)
        {
            try
            {
                if (raiseEvent)
                {
                    // Disabling then enabling restarts the countdown. Three notifications 100 ms
                    // apart therefore give a single rescan 250 ms after the last one.
                    _delayTimer.Enabled = false;
                    _delayTimer.Enabled = true;
                }
                else
                {
                    this.Update();
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Update (raiseEvent: {raiseEvent}) error");
                return false;
            }
        }

        private void UpdateDelayed()
        {
            _delayTimer.Enabled = false;
            // ApplicationsChanged is raised only when the rescan or a device switch added or
            // removed at least one session, not on every timer tick.
            var switchCleared = _switchCleared;
            _switchCleared = false;
            // Moving from a device with three sessions to one with none makes this Update return
            // false, because the map is already empty. switchCleared is true, though, so one event
            // is raised.
            if (this.Update() | switchCleared)
            {
                var handler = this.ApplicationsChanged;
                if (handler == null)
                {
                    return;
                }

                Helpers.BeginInvoke(handler, this, new EventArgs());
            }
        }

        /// <summary>
        /// Returns true when at least one application was added or removed, and false when nothing
        /// changed, no device is bound, or the scan failed.
        /// </summary>
        private Boolean Update()
        {
            try
            {
                Tracer.Verbose("Update");

                // Get current state of all audio sessions for the current device
                if (_device?.AudioSessionManager == null)
                {
                    return false;
                }

                _device.AudioSessionManager.RefreshSessions();
                var sessions = _device.AudioSessionManager.Sessions;
                if (sessions == null)
                {
                    return false;
                }

                // Expired sessions are left out of this map, so an existing application whose
                // session expired counts as removed below. If two sessions share an id, the later
                // one wins.
                var currentOutput = new DictionaryNoCase<AudioSessionControl>();
                for (var i = 0; i < sessions.Count; i++)
                {
                    try
                    {
                        var session = sessions[i];
                        var state = session.State;
                        if (state == AudioSessionState.AudioSessionStateExpired)
                        {
                            continue;
                        }

                        currentOutput[session.GetSessionInstanceIdentifier] = session;
                    }
                    catch (Exception ex)
                    {
                        // A session that throws is logged and skipped. It then looks absent, so an
                        // application already stored under that id is removed in this pass.
                        Tracer.Error(ex, $"Get session {i} error ({sessions.Count} sessions)");
                    }
                }

                var needUpdate = false;
                foreach (var entry in currentOutput)
                {
                    if (!_applications.ContainsKey(entry.Key))
                    {
                        needUpdate |= this.AddApplication(entry.Key, entry.Value);
                    }
                }

                // Missing ids are collected first and removed after the enumeration ends.
                var removed = new List<String>();
                foreach (var entry in _applications)
                {
                    if (!currentOutput.ContainsKey(entry.Key))
                    {
                        // session is missing
                        removed.Add(entry.Key);
                    }
                }

                foreach (var sessionId in removed)
                {
                    needUpdate |= this.RemoveApplication(sessionId);
                }

                return needUpdate;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Update error");
                return false;
            }
        }

        private Boolean AddApplication(String sessionId, AudioSessionControl session)
        {
            // The wrapper is built before TryAdd. If the id is already present, the new wrapper is
            // not stored or hooked and the method returns false.
            var application = new VolumeMixerApplication(session);
            if (_applications.TryAdd(sessionId, application))
            {
                application.StateChanged += this.OnApplicationStateChanged;
                application.Disconnected += this.OnApplicationDisconnected;
                application.PropertiesChanged += this.OnApplicationPropertiesChanged;
                application.VolumeChanged += this.OnApplicationVolumeChanged;
                return true;
            }

            return false;
        }

        private Boolean RemoveApplication(String sessionId)
        {
            if (_applications.TryGetValue(sessionId, out var application))
            {
                application.StateChanged -= this.OnApplicationStateChanged;
                application.Disconnected -= this.OnApplicationDisconnected;
                application.PropertiesChanged -= this.OnApplicationPropertiesChanged;
                application.VolumeChanged -= this.OnApplicationVolumeChanged;
                // The application leaves the map before it is disposed.
                _applications.TryRemove(sessionId, out var _);
                application.Dispose();
                return true;
            }

            return false;
        }

        /// <summary>
        /// These three handlers all feed the debounced rescan rather than editing the map directly.
        /// </summary>
        private void OnSessionCreated(Object sender, IAudioSessionControl newSession)
            => this.Update(true);

        private void OnApplicationStateChanged(Object sender, VolumeMixerItemEventArgs e)
            => this.Update(true);

        private void OnApplicationDisconnected(Object sender, VolumeMixerItemEventArgs e)
            => this.Update(true);

        private void OnApplicationPropertiesChanged(Object sender, VolumeMixerItemEventArgs e)
        {
            var handler = this.PropertiesChanged;
            if (handler == null)
            {
                return;
            }

            // The item's event args are passed on unchanged, with this collection as sender,
            // through Helpers.BeginInvoke.
            Helpers.BeginInvoke(handler, this, e);
        }

        private void OnApplicationVolumeChanged(Object sender, VolumeMixerItemEventArgs e)
        {
            var handler = this.VolumeChanged;
            if (handler == null)
            {
                return;
            }

            Helpers.BeginInvoke(handler, this, e);
        }

        #region IDisposable implementation

        private Boolean _disposed;

        /// <summary>
        /// On the finalizer path (disposing false) only the flag is set; Close and the timer are
        /// touched only from Dispose().
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Close runs before the timer is disposed, so it can still switch off the
                    // timer.
                    this.Close();
                    _delayTimer.Dispose();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~VolumeMixerApplications()
            => this.Dispose(false);

        #endregion
    }
}
