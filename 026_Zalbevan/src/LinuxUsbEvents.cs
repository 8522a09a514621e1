namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Receives USB device arrival and removal on systems other than Windows by polling the USB
    /// devices directory every 500 ms (setting Native/UsbDevicesDirectory, default
    /// /sys/bus/usb/devices). Each subdirectory holding idVendor and idProduct files (hex text) is a
    /// device, its path the device path. Devices present at StartListening are not reported, as
    /// Windows only reports arrivals.
    /// </summary>
    public class LinuxUsbEvents : INativeUsbEvents
    {
        private const Int32 PollInterval = 500;

        private readonly Object _lock = new Object();

        private Timer _timer;

        private String _directory;

        /// <summary>
        /// The known devices by path: vendor and product id.
        /// </summary>
        private Dictionary<String, Int32[]> _devices = new Dictionary<String, Int32[]>();

        public NativeUsbEventsProcessEventHandler DeviceConnected { get; set; }

        public NativeUsbEventsProcessEventHandler DeviceDisconnected { get; set; }

        public void StartListening()
        {
            lock (this._lock)
            {
                this.StopListening();

                this._directory = ZalbevanSettings.Instance.Get("UsbDevicesDirectory", "/sys/bus/usb/devices", "Native");
                this._devices = this.ReadDevices(new Dictionary<String, Int32[]>());
                this._timer = new Timer(this.Poll, null, PollInterval, Timeout.Infinite);
            }

            Tracer.Trace($"USB watcher polls '{this._directory}'");
        }

        public void StopListening()
        {
            lock (this._lock)
            {
                this._timer?.Dispose();
                this._timer = null;
            }
        }

        public void Dispose() => this.StopListening();

        /// <summary>
        /// Runs on a timer thread, one poll at a time; the handlers are called from here.
        /// </summary>
        private void Poll(Object state)
        {
            lock (this._lock)
            {
                var timer = this._timer;
                if (timer == null)
                {
                    return;
                }

                try
                {
                    var previous = this._devices;
                    this._devices = this.ReadDevices(previous);

                    foreach (var device in previous)
                    {
                        if (!this._devices.ContainsKey(device.Key))
                        {
                            this.Report(device.Key, device.Value, false);
                        }
                    }

                    foreach (var device in this._devices)
                    {
                        if (!previous.ContainsKey(device.Key))
                        {
                            this.Report(device.Key, device.Value, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning("Error polling USB devices", ex);
                }

                // A handler may have stopped or restarted listening.
                if (this._timer == timer)
                {
                    timer.Change(PollInterval, Timeout.Infinite);
                }
            }
        }

        private void Report(String devicePath, Int32[] ids, Boolean deviceArrived)
        {
            if (ids[0] == DeviceHelpers.AtmelVendorId)
            {
                Tracer.Trace($"Zalbevan device {(deviceArrived ? "" : "dis")}connected: VID {ids[0]:X4} PID {ids[1]:X4} Path '{devicePath}'");
            }

            if (deviceArrived)
            {
                this.DeviceConnected?.Invoke(devicePath, ids[0], ids[1]);
            }
            else
            {
                this.DeviceDisconnected?.Invoke(devicePath, ids[0], ids[1]);
            }
        }

        /// <summary>
        /// The devices now present. The ids of known devices are taken from known; a directory whose
        /// id files can't be read yet is left out, so it is seen on a later poll.
        /// </summary>
        private Dictionary<String, Int32[]> ReadDevices(Dictionary<String, Int32[]> known)
        {
            var devices = new Dictionary<String, Int32[]>();
            String[] paths;
            try
            {
                paths = Directory.GetDirectories(this._directory);
            }
            catch (IOException)
            {
                // No such directory: no devices.
                return devices;
            }

            foreach (var path in paths)
            {
                if (known.TryGetValue(path, out var ids) || TryReadIds(path, out ids))
                {
                    devices[path] = ids;
                }
            }

            return devices;
        }

        private static Boolean TryReadIds(String path, out Int32[] ids)
        {
            ids = null;
            try
            {
                var vendorFile = Path.Combine(path, "idVendor");
                var productFile = Path.Combine(path, "idProduct");
                if (File.Exists(vendorFile) && File.Exists(productFile)
                    && Int32.TryParse(File.ReadAllText(vendorFile).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var vendorId)
                    && Int32.TryParse(File.ReadAllText(productFile).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var productId))
                {
                    ids = new[] { vendorId, productId };
                    return true;
                }
            }
            catch (IOException)
            {
                // Removed while being read.
            }
            catch (UnauthorizedAccessException)
            {
            }

            return false;
        }
    }
}
