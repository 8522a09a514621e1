/*
 * Base class for detectors that report devices arriving and departing. Each instance holds a
 * native API handle, a type tag and the name of its runtime class. Subscribers attach through
 * lock-free custom event accessors. Derived classes supply OnStart and OnStop, which callers reach
 * through Start and Stop, and they raise notifications with the two protected Send methods.
 */
namespace EvteFen.Devices
{
    using System;

    public abstract class DeviceDetector
    {
        public DeviceDetector(DeviceDetectorType detectorType, INativeApi nativeApi)
        {
            this.NativeApi = nativeApi;
            // Name comes from the runtime type, so a HidDeviceDetector instance is named
            // "HidDeviceDetector", not "DeviceDetector".
            this.Name = this.GetType().Name;
            this.DetectorType = detectorType;
        }

        #region Protected interface

        /// <summary>
        /// This is kept for derived classes; the base class itself never calls into it.
        /// </summary>
        protected INativeApi NativeApi { get; }

        protected abstract Boolean OnStart();

        protected abstract Boolean OnStop();

        #endregion

        #region Public interface

        public DeviceDetectorType DetectorType { get; }

        public String Name { get; }

        public event EventHandler<DeviceArrivedEventArgs> DeviceArrived
        {
            add
            {
                // Use the Interlocked to exchange/compare because of thread-safety issues
                EventHandler<DeviceArrivedEventArgs> prevHandler;
                EventHandler<DeviceArrivedEventArgs> newHandler;
                // Read the current list, build a combined list, and publish it only if the field
                // still holds what was read. If another thread swapped it in between,
                // CompareExchange returns that other value and the loop retries with fresh data.
                // With no subscribers prevHandler is null, and Combine returns value alone.
                do
                {
                    prevHandler = DeviceArrivedEvent;
                    newHandler = (EventHandler<DeviceArrivedEventArgs>)Delegate.Combine(prevHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref DeviceArrivedEvent, newHandler, prevHandler) != prevHandler);
            }
            remove
            {
                // Use the Interlocked to exchange/compare because of thread-safety issues
                EventHandler<DeviceArrivedEventArgs> prevHandler;
                EventHandler<DeviceArrivedEventArgs> newHandler;
                // This uses the same retry pattern. Remove drops the last matching occurrence of
                // value. If value was never added, the list is unchanged and the exchange still
                // succeeds.
                do
                {
                    prevHandler = DeviceArrivedEvent;
                    newHandler = (EventHandler<DeviceArrivedEventArgs>)Delegate.Remove(prevHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref DeviceArrivedEvent, newHandler, prevHandler) != prevHandler);
            }
        }
        /// <summary>
        /// Backing delegate for DeviceArrived. It is null while nobody subscribes and is only
        /// replaced whole, never changed in place.
        /// </summary>
        private EventHandler<DeviceArrivedEventArgs> DeviceArrivedEvent;

        public event EventHandler<DeviceDepartedEventArgs> DeviceDeparted
        {
            add
            {
                // Use the Interlocked to exchange/compare because of thread-safety issues
                EventHandler<DeviceDepartedEventArgs> prevHandler;
                EventHandler<DeviceDepartedEventArgs> newHandler;
                // This mirrors the DeviceArrived add loop for the departure list.
                do
                {
                    prevHandler = this.DeviceDepartedEvent;
                    newHandler = (EventHandler<DeviceDepartedEventArgs>)Delegate.Combine(prevHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref DeviceDepartedEvent, newHandler, prevHandler) != prevHandler);
            }
            remove
            {
                // Use the Interlocked to exchange/compare because of thread-safety issues
                EventHandler<DeviceDepartedEventArgs> prevHandler;
                EventHandler<DeviceDepartedEventArgs> newHandler;
                // This mirrors the DeviceArrived remove loop for the departure list.
                do
                {
                    prevHandler = this.DeviceDepartedEvent;
                    newHandler = (EventHandler<DeviceDepartedEventArgs>)Delegate.Remove(prevHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref DeviceDepartedEvent, newHandler, prevHandler) != prevHandler);
            }
        }
        private EventHandler<DeviceDepartedEventArgs> DeviceDepartedEvent;

        /// <summary>
        /// Start and Stop do not call the hooks directly; they hand OnStart and OnStop to
        /// Helpers.TryExecuteBooleanFunc and return whatever that helper returns.
        /// </summary>
        public Boolean Start() => Helpers.TryExecuteBooleanFunc(this.OnStart);

        public Boolean Stop() => Helpers.TryExecuteBooleanFunc(this.OnStop);
        #endregion

        #region Protected members

        protected void SendDeviceArrivedEvent()
        {
            // The ?. reads the field once, so a concurrent removal of the last handler cannot make
            // this call fail on null. With no subscribers nothing happens. Handlers run on the
            // caller's thread and get empty event args.
            this.DeviceArrivedEvent?.Invoke(this, new DeviceArrivedEventArgs());
        }

        protected void SendDeviceDepartedEvent()
        {
            // This works the same way as the arrival raise, for the departure list.
            this.DeviceDepartedEvent?.Invoke(this, new DeviceDepartedEventArgs());
        }

        #endregion
    }
}
