/*
 * Start reads the last-known device type from settings, probes for an attached device and connects
 * it if found, then subscribes once to native USB plug notifications. Plug notifications are
 * filtered by vendor and product id. The probe is then retried until it agrees with the
 * notification, after which the device is connected or disconnected. Connecting always closes the
 * current device first, so the open device is replaced and never duplicated. Stop and Dispose
 * close the device and drop the USB subscription.
 */
using System;

namespace EvteFen.Devices.Zalbevan1Devices
{
    /// <summary>
    /// Owns at most one open Zalbevan1 device at a time and re-raises its button and encoder events
    /// as its own; USB plug events come from the native API.
    /// </summary>
    public class ZalbevanDevice1Manager : IDisposable
    {
        /// <summary>
        /// Shared by the open device and by every throwaway probe instance built in
        /// IsZalbevan1DeviceConnected.
        /// </summary>
        private readonly INativeApi _nativeApi;
        /// <summary>
        /// Non-null only between Start and Stop; the null check in Start keeps the handlers from
        /// being attached twice.
        /// </summary>
        private INativeUsbEvents _nativeUsbEvents;

        /// <summary>
        /// Loaded from settings on Start and overwritten on each successful connect; a disconnect
        /// leaves it unchanged.
        /// </summary>
        private DeviceType _lastSeenDevice;

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;
        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;

        private Zalbevan1Device _zalbevan1Device;

        private bool _isDisposed;

        public ZalbevanDevice1Manager(INativeApi nativeApi) => this._nativeApi = nativeApi;

        public void Start()
        {
            // Closes any open device and drops the old subscription, which also leaves
            // _nativeUsbEvents null so the subscription block below runs again.
            this.Stop();

            Tracer.Trace("STARTING CHECK FOR ZALBEVAN1.");

            // When nothing is stored, the NoDevice name is the default, and NoDevice is also the
            // fallback passed to the conversion.
            var lastKnownDevice = ZalbevanSettings.Instance.Get(SettingsKeys.LastKnownDevice, DeviceType.NoDevice.ToString());
            this._lastSeenDevice = lastKnownDevice.ToDeviceType(DeviceType.NoDevice);

            // Picks up a device that is already attached when Start runs.
            if (this.IsZalbevan1DeviceConnected())
            {
                this.ConnectZalbevan1Device();
            }
            else
            {
                Tracer.Trace("CAN'T CONNECT TO ZALBEVAN1");
            }

            if (this._nativeUsbEvents == null)
            {
                this._nativeUsbEvents = this._nativeApi.GetNativeUsbEvents();
                this._nativeUsbEvents.DeviceConnected += this.OnDeviceConnected;
                this._nativeUsbEvents.DeviceDisconnected += this.OnDeviceDisconnected;

                // Listening starts only after both handlers are attached.
                this._nativeUsbEvents.StartListening();
            }
        }

        public void Stop()
        {
            Tracer.Trace("STOPPING CHECK FOR LOUPDECK1.");

            this.DisconnectZalbevan1Device();

            if (this._nativeUsbEvents != null)
            {
                // Listening stops before the handlers are detached and the source is disposed.
                this._nativeUsbEvents.StopListening();

                this._nativeUsbEvents.DeviceConnected -= this.OnDeviceConnected;
                this._nativeUsbEvents.DeviceDisconnected -= this.OnDeviceDisconnected;

                this._nativeUsbEvents.Dispose();

                this._nativeUsbEvents = null;
            }
        }

        public DeviceType GetCurrentDevice()
        {
            // Re-probes the hardware on every call, so this returns NoDevice once the device is
            // gone, even while _zalbevan1Device is still set.
            var connectedZalbevan1 = this.IsZalbevan1DeviceConnected();

            return connectedZalbevan1 && this._zalbevan1Device != null ? this._zalbevan1Device.Type : DeviceType.NoDevice;
        }

        public DeviceType GetLastSeenDevice() => this._lastSeenDevice;

        /// <summary>
        /// Builds a new DeviceInfo on each call; returns null when no device is open.
        /// </summary>
        public DeviceInfo GetZalbevan1ConnectedDevice() => this._zalbevan1Device != null ? new DeviceInfo(this._zalbevan1Device) : null;

        private void OnDeviceConnected(String deviceId, Int32 vid, Int32 pid)
        {
            // Notifications for other USB devices are ignored.
            if (!DeviceHelpers.IsZalbevan1Device(vid, pid))
            {
                return;
            }

            Tracer.Trace($"DEVICE CONNECTED {vid} {pid}");

            // The probe is retried at most 10 times with a 150 ms sleep after each miss, so the
            // calling thread can block for about 1.5 s (10 × 150 ms).
            const Int32 Attempts = 10;
            const Int32 PauseBetweenAttempts = 150;

            for (var i = 0; i < Attempts; i++)
            {
                if (this.IsZalbevan1DeviceConnected())
                {
                    Tracer.Trace($"DEVICE DETECTED AFTER {i + 1} ATTEMPTS");

                    this.ConnectZalbevan1Device();

                    return;
                }

                System.Threading.Thread.Sleep(PauseBetweenAttempts);
            }

            // After every attempt fails, no device is connected and only an error is traced.
            Tracer.Error("DEVICE CONNECTION ATTEMPT IS FAILED");
        }

        private void OnDeviceDisconnected(String deviceId, Int32 vid, Int32 pid)
        {
            if (!DeviceHelpers.IsZalbevan1Device(vid, pid))
            {
                return;
            }

            Tracer.Trace($"DEVICE DISCONNECTED {vid} {pid}");

            const Int32 Attempts = 10;
            const Int32 PauseBetweenAttempts = 150;

            for (var i = 0; i < Attempts; i++)
            {
                // Waits until the probe stops seeing a device; if it still reports one after all
                // 10 tries, the open device is left open.
                if (!this.IsZalbevan1DeviceConnected())
                {
                    this.DisconnectZalbevan1Device();

                    return;
                }

                System.Threading.Thread.Sleep(PauseBetweenAttempts);
            }

            Tracer.Error("DEVICE DISCONNECTION ATTEMPT IS FAILED");
        }

        private Boolean IsZalbevan1DeviceConnected()
        {
            // This instance is never opened; it is built only to read IsConnected.
            var zalbevan1Device = new Zalbevan1Device(this._nativeApi);

            return zalbevan1Device.IsConnected;
        }

        /// <summary>
        /// False when no device is open.
        /// </summary>
        public Boolean IsZalbevan1DeviceReady() => this._zalbevan1Device?.IsReady ?? false;

        private void ConnectZalbevan1Device()
        {
            // Closes any previous device, which raises DeviceDisconnected for it before this
            // device's DeviceConnected.
            this.DisconnectZalbevan1Device();

            try
            {
                ZalbevanTelemetry.Instance.TrackEvent(ZalbevanTelemetryEventType.ConnectBackoffActivated);

                this._zalbevan1Device = new Zalbevan1Device(this._nativeApi);

                // The handlers are attached before Open, so any event the device raises once
                // opened is forwarded.
                this._zalbevan1Device.ButtonEvent += this.OnButtonEvent;
                this._zalbevan1Device.EncoderEvent += this.OnEncoderEvent;
                this._zalbevan1Device.Open();

                Tracer.Trace("DEVICE IS OPENED.");

                this._lastSeenDevice = this._zalbevan1Device.Type;

                // Persists the type so the next Start can restore it as the last-seen device.
                ZalbevanSettings.Instance.Set(SettingsKeys.LastKnownDevice, this._lastSeenDevice.ToString());

                ZalbevanTelemetry.Instance.TrackDeviceEvent(ZalbevanTelemetryEventType.DeviceConnected, this._zalbevan1Device);

                this.DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(-1, this._zalbevan1Device.Type, this._zalbevan1Device.DeviceId));
            }
            catch (Exception e)
            {
                Tracer.Trace("CAN'T CONNECT ZALBEVAN 1.", e);
            }
        }

        private void DisconnectZalbevan1Device()
        {
            // The type and id are captured before Close and Dispose, so the disconnect event can
            // still report them.
            DeviceType deviceType = default;
            String deviceId = default;

            try
            {
                Zalbevan1Device device1 = this._zalbevan1Device;
                if (device1 != null)
                {
                    ZalbevanTelemetry.Instance.TrackDeviceEvent(ZalbevanTelemetryEventType.DeviceDisconnected, this._zalbevan1Device);

                    deviceType = this._zalbevan1Device.Type;
                    deviceId = this._zalbevan1Device.DeviceId;

                    device1.Close();

                    this._zalbevan1Device.Dispose();
                    // The field is cleared before DeviceDisconnected is raised, so handlers that
                    // call GetZalbevan1ConnectedDevice get null.
                    this._zalbevan1Device = null;

                    Tracer.Trace("DEVICE IS CLOSED.");

                    this.DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(-1, deviceType, deviceId));
                }
            }
            catch (Exception e)
            {
                Tracer.Trace("CAN'T CLOSE ZALBEVAN 1.", e);

                // The field is cleared even on failure so that a later connect starts fresh; no
                // DeviceDisconnected is raised on this path.
                this._zalbevan1Device = null;
            }
        }

        private void OnButtonEvent(Object sender, DeviceButtonEventArgs e)
        {
            // The raw control id is cast to DeviceControlCode so the trace shows both the name and
            // the number.
            Tracer.Trace($"BUTTON EVENT {(DeviceControlCode)e.ControlId} {e.ControlId} {e.IsPressed}");

            // Re-raised with the same args, but with the manager as the sender.
            this.ButtonEvent?.Invoke(this, e);
        }

        private void OnEncoderEvent(Object sender, DeviceEncoderEventArgs e)
        {
            Tracer.Trace($"ENCODER EVENT {(DeviceControlCode)e.ControlId} {e.ControlId} {e.Clicks}");

            this.EncoderEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Does nothing when no device is open.
        /// </summary>
        public void SwitchZalbevan1DeviceLed(Zalbevan1Led led, Boolean state) => this._zalbevan1Device?.SwitchLed(led, state);

        protected virtual void Dispose(Boolean disposing)
        {
            // Only the first call does any work; later calls return at once.
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    // With disposing false, only the flag is set.
                    this.Stop();
                }

                this._isDisposed = true;
            }
        }

        public void Dispose() => this.Dispose(true);

        /// <summary>
        /// True while a device of that type is connected; this manager holds the first console only.
        /// </summary>
        public Boolean HasDevices(DeviceType deviceType) => this._zalbevan1Device?.Type == deviceType;
    }
}
