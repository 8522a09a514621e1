namespace Zalbevan.DefaultWinPlugin
{
    using System;

    using NAudio.CoreAudioApi;

    /// <summary>
    /// The default devices: slot 0 holds the output (render) device, slot 1 the input (capture)
    /// device, each for the multimedia role.
    /// </summary>
    public partial class VolumeMixerDevices
    {
        /// <summary>
        /// A new handle to the current default input or output device, which the caller owns; null
        /// when there is none.
        /// </summary>
        public MMDevice GetDefaultDevice(Boolean isInput)
        {
            var dataFlow = isInput ? DataFlow.Capture : DataFlow.Render;
            return _deviceEnumerator.HasDefaultAudioEndpoint(dataFlow, Role.Multimedia) ? _deviceEnumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia) : null;
        }

        /// <summary>
        /// Reads the default device again; true when it changed, and then DefaultDeviceChanged is
        /// raised if asked.
        /// </summary>
        private Boolean UpdateDefaultDevice(Boolean isInput, Boolean raiseEvent)
        {
            var index = isInput ? 1 : 0;
            var device = this.GetDefaultDevice(isInput);
            if (_defaultDevices[index].IsSameAs(device))
            {
                device?.Dispose();
                return false;
            }

            _defaultDevices[index]?.Dispose();
            _defaultDevices[index] = device;

            Tracer.Trace($@"Default device [isInput:{isInput}, id:{device?.ID}]");

            if (raiseEvent)
            {
                var handler = this.DefaultDeviceChanged;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new VolumeMixerDeviceEventArgs(device?.ID, isInput));
                }
            }

            return true;
        }
    }

    public static class MMDeviceExtensions
    {
        /// <summary>
        /// True for two handles to the same device (by id), or for two nulls; the receiver may be null.
        /// </summary>
        public static Boolean IsSameAs(this MMDevice device, MMDevice otherDevice)
        {
            if (device == null || otherDevice == null)
            {
                return device == otherDevice;
            }

            return device.ID.EqualsNoCase(otherDevice.ID);
        }
    }
}
