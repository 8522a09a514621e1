/*
 * Presents the Windows default input and output audio endpoints, and the per-application volume
 * lists, through NAudio's Core Audio API as one shared, reference-counted mixer.
 * VolumeMixerSingleton opens the single VolumeMixer on the first acquire and closes it when the
 * last holder releases it. VolumeMixer.Open opens VolumeMixerDevices first, because that object
 * creates the device enumerator and registers for endpoint notifications; the default devices and
 * application lists then attach to it, and Close detaches them in reverse order.
 * VolumeMixerDevices.OnDefaultDeviceChanged updates the matching direction with events enabled,
 * and each VolumeMixerDefaultDevice handles DefaultDeviceChanged by swapping the MMDevice it
 * wraps. VolumeMixerDevice passes endpoint volume notifications on to its VolumeMixerItem base.
 */
namespace Zalbevan.DefaultWinPlugin
{
    using System;

    using NAudio.CoreAudioApi;
    using NAudio.CoreAudioApi.Interfaces;

    /// <summary>
    /// Counts how many callers hold the shared mixer, so the audio resources stay open only while
    /// at least one caller holds it.
    /// </summary>
    public static class VolumeMixerSingleton
    {
        private static readonly Object _lockObject = new Object();
        /// <summary>
        /// Lazy builds the VolumeMixer once, on first use; building it does not open anything,
        /// because GetInstance calls Open separately.
        /// </summary>
        private static readonly Lazy<VolumeMixer> _lazy = new Lazy<VolumeMixer>(() => new VolumeMixer());
        /// <summary>
        /// Number of outstanding GetInstance calls without a matching ReleaseInstance; it is read
        /// and written only under _lockObject.
        /// </summary>
        private static Int32 _counter = 0;

        private static VolumeMixer _instance => _lazy.Value;

        public static VolumeMixer GetInstance()
        {
            lock (_lockObject)
            {
                // Only the first acquirer opens the mixer. If Open fails, null is returned and the
                // counter stays at zero, so the next caller tries to open it again.
                if(_counter == 0)
                {
                    Tracer.Trace(@"Can't open volume mixer instance");

                    if(!_instance.Open())
                    {
                        return null;
                    }
                }

                _counter++;

                Tracer.Trace($@"Volume mixer in use: {_counter}");

                return _instance;
            }
        }

        /// <summary>
        /// Always returns null, so a caller can assign the result to its own field to drop the
        /// reference. Example: two GetInstance calls take the count to 2, the first release takes
        /// it to 1, and the second takes it to 0 and closes the mixer.
        /// </summary>
        public static VolumeMixer ReleaseInstance()
        {
            lock (_lockObject)
            {
                // A release when the count is already zero is ignored, so the count never goes
                // negative and Close is not repeated.
                if(_counter > 0)
                {
                    _counter--;

                    Tracer.Trace($@"Volume mixer in use: {_counter}");

                    if(_counter == 0)
                    {
                        Tracer.Trace(@"Can't close volume mixer instance");

                        _instance.Close();
                    }
                }

                return null;
            }
        }
    }

    public class VolumeMixer : IDisposable
    {
        private readonly Object _lockObject = new Object();

        /// <summary>
        /// Makes Open and Close idempotent: a second Open returns true without reopening, and a
        /// second Close only logs a warning.
        /// </summary>
        private Boolean _isOpen;
        private Boolean _disposed;

        public VolumeMixerDevices Devices { get; }
        public VolumeMixerDefaultDevice DefaultInputDevice { get; }
        public VolumeMixerDefaultDevice DefaultOutputDevice { get; }
        public VolumeMixerApplications InputApplications { get; }
        public VolumeMixerApplications OutputApplications { get; }

        /// <summary>
        /// Creates the component objects only; no audio endpoint is touched until Open runs.
        /// </summary>
        public VolumeMixer()
        {
            this.Devices = new VolumeMixerDevices();

            this.DefaultInputDevice = new VolumeMixerDefaultDevice(true);
            this.DefaultOutputDevice = new VolumeMixerDefaultDevice(false);

            this.InputApplications = new VolumeMixerApplications(true);
            this.OutputApplications = new VolumeMixerApplications(false);
        }

        public Boolean Open()
        {
            lock (_lockObject)
            {
                if(_isOpen)
                {
                    Tracer.Warning(@"Volume mixer is already open");

                    return true;
                }

                // The order matters: every later component receives the already-opened Devices
                // object. If any step throws, _isOpen stays false and false is returned, so a
                // later Open runs every step again.
                try
                {
                    this.Devices.Open();
                    this.DefaultInputDevice.Open(this.Devices);
                    this.DefaultOutputDevice.Open(this.Devices);
                    this.InputApplications.Open(this.Devices);
                    this.OutputApplications.Open(this.Devices);

                    _isOpen = true;

                    Tracer.Trace(@"Opened volume mixer");

                    return true;
                }
                catch(Exception exception)
                {
                    Tracer.Error(exception, @"Can't open volume mixer");

                    return false;
                }
            }
        }

        public void Close()
        {
            lock (_lockObject)
            {
                if(!_isOpen)
                {
                    Tracer.Warning(@"Volume mixer is already closed");

                    return;
                }

                // Components that depend on Devices are closed before Devices disposes the
                // enumerator they were opened against.
                try
                {
                    this.InputApplications.Close();
                    this.OutputApplications.Close();
                    this.DefaultInputDevice.Close();
                    this.DefaultOutputDevice.Close();
                    this.Devices.Close();
                }
                catch(Exception exception)
                {
                    Tracer.Error(exception, @"Can't close volume mixer");
                }

                // The state is reset even when closing threw, so the next Open starts again from
                // the beginning.
                _isOpen = false;

                Tracer.Trace(@"Closed volume mixer");
            }
        }

        /// <summary>
        /// On resume the mixer reopens and on suspend it closes. Because Open and Close check
        /// _isOpen, a repeated or unmatched power event does nothing beyond a warning.
        /// </summary>
        public void SystemPowerModeChanged(Boolean isResumed)
        {
            Tracer.Trace($@"Updating volume mixer [isResumed:{isResumed}]");

            switch (isResumed)
            {
                case true:
                    this.Open();
                    break;

                case false:
                    this.Close();
                    break;
            }

            Tracer.Trace($@"Updated volume mixer");
        }

        /// <summary>
        /// The application lists are rebuilt only when the default input or output device changed.
        /// This path does not take _lockObject.
        /// </summary>
        public void Refresh()
        {
            if(this.Devices.Refresh())
            {
                this.InputApplications.Refresh();
                this.OutputApplications.Refresh();
            }
        }

        /// <summary>
        /// Both the Dispose and finalizer paths call Close whatever the disposing flag is, and
        /// _disposed makes sure this happens only once.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!_disposed)
            {
                this.Close();

                _disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~VolumeMixer()
        {
            this.Dispose(false);
        }
    }

    public partial class VolumeMixerDevices : IDisposable, IMMNotificationClient
    {
        /// <summary>
        /// Created anew on each Open and set to null by Close; it is also the object that delivers
        /// endpoint callbacks to this instance.
        /// </summary>
        private MMDeviceEnumerator _deviceEnumerator;

        /// <summary>
        /// Holds one cached default MMDevice per data direction; the slot index is what Close logs
        /// as the type.
        /// </summary>
        private readonly MMDevice[] _defaultDevices = new MMDevice[2];

        private Boolean _disposed;

        public event EventHandler<VolumeMixerDeviceEventArgs> DefaultDeviceChanged;

        public VolumeMixerDevices()
        {
        }

        /// <summary>
        /// The current defaults are read with events off before the notification callback is
        /// registered, so opening never raises DefaultDeviceChanged.
        /// </summary>
        public void Open()
        {
            _deviceEnumerator = new MMDeviceEnumerator();

            this.UpdateDefaultInputDevice(false);
            this.UpdateDefaultOutputDevice(false);

            // A nonzero status is only logged and Open still completes, but default-device changes
            // will then not arrive through OnDefaultDeviceChanged.
            var status = _deviceEnumerator.RegisterEndpointNotificationCallback(this);
            if(status != 0)
            {
                Tracer.Warning($@"Can't create devices map [status:{status}]");
            }
        }

        public void Close()
        {
            // Each cached device is disposed on its own; if one throws, the error is logged, that
            // object's finalizer is suppressed, and the loop moves on to the next slot.
            for (Int32 i = 0; i < _defaultDevices.Length; i += 1)
            {
                var device = _defaultDevices[i];
                if(device == null)
                {
                    continue;
                }

                try
                {
                    _defaultDevices[i].Dispose();
                }
                catch (Exception exception)
                {
                    Tracer.Error(exception, $@"Can't dispose device [type:{i}]");

                    GC.SuppressFinalize(_defaultDevices[i]);
                }
            }

            if (_deviceEnumerator != null)
            {
                try
                {
                    // The callback is unregistered before the enumerator is disposed. Each failure
                    // is logged and does not stop the slots and enumerator from being cleared
                    // below.
                    var status = _deviceEnumerator.UnregisterEndpointNotificationCallback(this);
                    if(status != 0)
                    {
                        Tracer.Warning($@"Can't destroy devices map [status:{status}]");
                    }

                    try
                    {
                        _deviceEnumerator.Dispose();
                    }
                    catch (Exception exception)
                    {
                        Tracer.Error(exception, @"Can't dispose device enumerator");

                        GC.SuppressFinalize(_deviceEnumerator);
                    }
                }
                catch (Exception exception)
                {
                    Tracer.Error(exception, @"Can't destroy devices map");
                }

                for (Int32 i = 0; i < _defaultDevices.Length; i += 1)
                {
                    _defaultDevices[i] = null;
                }

                _deviceEnumerator = null;
            }
        }

        /// <summary>
        /// Both directions are updated before the results are combined, so a change in input does
        /// not skip the check on output.
        /// </summary>
        public Boolean Refresh()
        {
            var inputChanged = this.UpdateDefaultInputDevice(false);
            var outputChanged = this.UpdateDefaultOutputDevice(false);

            return (inputChanged || outputChanged);
        }

        private Boolean UpdateDefaultInputDevice(Boolean raiseEvent)
        {
            return this.UpdateDefaultDevice(true, raiseEvent);
        }

        private Boolean UpdateDefaultOutputDevice(Boolean raiseEvent)
        {
            return this.UpdateDefaultDevice(false, raiseEvent);
        }

        /// <summary>
        /// Only the Multimedia role is acted on, for Capture (input) and Render (output). Other
        /// roles are only traced. Exceptions are logged rather than passed back to the notification
        /// caller.
        /// </summary>
        public void OnDefaultDeviceChanged(DataFlow dataFlow, Role role, String defaultDeviceId)
        {
            try
            {
                Tracer.Trace($@"Device changed [dataFlow:{dataFlow}, role:{role}, defaultDeviceId:{defaultDeviceId}]");

                if (dataFlow == DataFlow.Capture && role == Role.Multimedia)
                {
                    _ = this.UpdateDefaultInputDevice(true);

                    Tracer.Trace(@"Default device updated");
                }
                else if (dataFlow == DataFlow.Render && role == Role.Multimedia)
                {
                    _ = this.UpdateDefaultOutputDevice(true);

                    Tracer.Trace(@"Default device updated");
                }
                else
                {
                    Tracer.Trace(@"Unsupported role or data flow");
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, @"OnDefaultDeviceChanged failed");
            }
        }

        /// <summary>
        /// Added, removed, state and property notifications are accepted but ignored; only
        /// default-device changes are handled.
        /// </summary>
        public void OnDeviceAdded(String deviceId)
        {
        }

        public void OnDeviceRemoved(String deviceId)
        {
        }

        public void OnDeviceStateChanged(String deviceId, DeviceState newState)
        {
        }

        public void OnPropertyValueChanged(String deviceId, PropertyKey propertyKey)
        {
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!_disposed)
            {
                this.Close();

                _disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~VolumeMixerDevices()
        {
            this.Dispose(false);
        }
    }

    /// <summary>
    /// Follows whichever endpoint is the current default for one direction, rewrapping it when that
    /// default changes.
    /// </summary>
    public class VolumeMixerDefaultDevice : VolumeMixerDevice
    {
        private VolumeMixerDevices _devices;
        private readonly Boolean _isInputDevice;

        public event EventHandler<EventArgs> DeviceChanged;

        public VolumeMixerDefaultDevice(Boolean isInputDevice)
        {
            _isInputDevice = isInputDevice;
        }

        /// <summary>
        /// Reads the current default with events off, then subscribes, so only later changes raise
        /// DeviceChanged.
        /// </summary>
        public void Open(VolumeMixerDevices devices)
        {
            _devices = devices;

            this.UpdateDefaultDevice(false);

            _devices.DefaultDeviceChanged += this.OnDefaultDeviceChanged;
        }

        /// <summary>
        /// Declared with new, not override, so it runs only when called through this type. A call
        /// through a VolumeMixerItem or VolumeMixerDevice reference reaches the base Close and
        /// leaves the event subscription in place.
        /// </summary>
        public new void Close()
        {
            base.Close();

            if (_devices != null)
            {
                _devices.DefaultDeviceChanged -= this.OnDefaultDeviceChanged;
                _devices = null;
            }
        }

        private void OnDefaultDeviceChanged(Object sender, VolumeMixerDeviceEventArgs e)
        {
            this.UpdateDefaultDevice(true);
        }

        /// <summary>
        /// If the default is still the same device nothing happens. Otherwise the old wrapper is
        /// closed and the new one opened, and DeviceChanged is raised only on the notification
        /// path, through Helpers.BeginInvoke. Failures are logged and the current wrapper is kept.
        /// </summary>
        private void UpdateDefaultDevice(Boolean raiseEvent)
        {
            try
            {
                var device = _devices.GetDefaultDevice(_isInputDevice);
                if (this.IsSameDeviceAs(device))
                {
                    return;
                }

                base.Close();
                base.Open(device);

                if (raiseEvent)
                {
                    var handler = this.DeviceChanged;
                    if (handler != null)
                    {
                        Helpers.BeginInvoke(handler, this, new EventArgs());
                    }
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, @"UpdateDefaultDevice failed");
            }
        }
    }

    /// <summary>
    /// Wraps one MMDevice: it exposes its name, icon, volume and mute through VolumeMixerItem and
    /// keeps them current from endpoint volume notifications.
    /// </summary>
    public class VolumeMixerDevice : VolumeMixerItem
    {
        private MMDevice _device;

        public VolumeMixerDevice()
        {
        }

        public VolumeMixerDevice(MMDevice device)
        {
            this.Open(device);
        }

        /// <summary>
        /// Sets Id, releases any previous device, then reads the name, icon, volume and mute with
        /// events off before subscribing, so the first notification finds the values already filled
        /// in.
        /// </summary>
        protected void Open(MMDevice device)
        {
            if(this.IsSameDeviceAs(device))
            {
                return;
            }

            this.Id = device.ID;

            this.Close();

            _device = device;

            this.UpdateDisplayNameAndIcon(false);
            this.UpdateVolumeAndMute(false);

            _device.AudioEndpointVolume.OnVolumeNotification += this.OnVolumeNotification;
        }

        /// <summary>
        /// Unsubscribes before disposing, then clears _device so a repeat Close returns at once. A
        /// dispose failure is logged and the device's finalizer is suppressed.
        /// </summary>
        public override void Close()
        {
            if(_device == null)
            {
                return;
            }

            _device.AudioEndpointVolume.OnVolumeNotification -= this.OnVolumeNotification;

            try
            {
                _device.Dispose();
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, @"Can't dispose device");

                GC.SuppressFinalize(_device);
            }

            _device = null;
        }

        protected Boolean IsSameDeviceAs(MMDevice device)
        {
            return _device.IsSameAs(device);
        }

        /// <summary>
        /// NAudio's MasterVolumeLevelScalar uses the range 0.0 to 1.0.
        /// </summary>
        protected override void SetVolumeInternal(Single volume)
        {
            _device.AudioEndpointVolume.MasterVolumeLevelScalar = volume;
        }

        protected override void SetMuteInternal(Boolean mute)
        {
            _device.AudioEndpointVolume.Mute = mute;
        }

        /// <summary>
        /// Each failure is logged and reported as false, not thrown, so Open goes on to read the
        /// volume even if the name or icon could not be read.
        /// </summary>
        private Boolean UpdateDisplayNameAndIcon(Boolean raiseEvent)
        {
            try
            {
                var icon = GetIconFromPath(_device.IconPath);

                this.UpdateDisplayNameAndIcon(_device.FriendlyName, icon, raiseEvent);

                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $@"Can't retrieve device [id:{this.Id}] display name and icon");

                return false;
            }
        }

        private Boolean UpdateVolumeAndMute(Boolean raiseEvent)
        {
            try
            {
                this.UpdateVolumeAndMute(_device.AudioEndpointVolume.MasterVolumeLevelScalar, _device.AudioEndpointVolume.Mute, raiseEvent);

                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $@"Can't retrieve device [id:{this.Id}] volume and mute");

                return false;
            }
        }

        /// <summary>
        /// The notification payload is not read; volume and mute are both read again from the
        /// endpoint and change events are raised.
        /// </summary>
        private void OnVolumeNotification(AudioVolumeNotificationData data)
        {
            this.UpdateVolumeAndMute(true);
        }
    }
}
