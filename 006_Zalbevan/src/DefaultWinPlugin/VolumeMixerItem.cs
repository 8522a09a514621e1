/*
 * Abstract base for one audio mixer entry that holds an id, display name, icon bytes, a volume in
 * whole percent and a mute flag. Callers use the public setters, which turn percent into a 0–1
 * level, pass it to abstract methods implemented by subclasses, and return false after logging any
 * exception. Subclasses report device state back through UpdateDisplayNameAndIcon and
 * UpdateVolumeAndMute, which store it and hand a snapshot to the internal events through
 * Helpers.BeginInvoke. Dispose and the finalizer both funnel into Close, guarded so it runs once.
 */
namespace Zalbevan.DefaultWinPlugin
{
    using System;
    using System.Drawing;

    /// <summary>
    /// The cached properties change only through the protected Update methods, so they reflect what
    /// a subclass last reported, not what a setter last requested.
    /// </summary>
    public abstract class VolumeMixerItem : IDisposable
    {
        /// <summary>
        /// Delegate fields behind the custom event accessors; handlers are added and removed with
        /// compare-exchange rather than a lock.
        /// </summary>
        private EventHandler<VolumeMixerItemEventArgs> propertiesChanged;
        private EventHandler<VolumeMixerItemEventArgs> volumeChanged;

        /// <summary>
        /// Set after the first Dispose pass so Close is not attempted again by a later Dispose or
        /// the finalizer.
        /// </summary>
        private bool _disposed;

        public string Id { get; protected set; }
        public string DisplayName { get; protected set; }
        public byte[] Icon { get; protected set; }
        /// <summary>
        /// Whole percent rounded from the 0–1 level reported by a subclass and capped at 100.
        /// </summary>
        public int Volume { get; protected set; }
        public bool Mute { get; protected set; }

        internal event EventHandler<VolumeMixerItemEventArgs> PropertiesChanged
        {
            add
            {
                EventHandler<VolumeMixerItemEventArgs> original, assumed;
                original = this.propertiesChanged;
                do
                {
                    assumed = original;
                    // CompareExchange returns the field's value before the call; if that differs
                    // from assumed, another thread changed the list in between, the swap was
                    // skipped, and the loop retries with the fresh value.
                    original = System.Threading.Interlocked.CompareExchange(ref this.propertiesChanged, assumed + value, assumed);
                }
                while (assumed != original);
            }

            remove
            {
                EventHandler<VolumeMixerItemEventArgs> original, assumed;
                original = this.propertiesChanged;
                do
                {
                    assumed = original;
                    // Removing a handler that is not subscribed leaves the delegate unchanged;
                    // removing the last one leaves the field null.
                    original = System.Threading.Interlocked.CompareExchange(ref this.propertiesChanged, assumed - value, assumed);
                }
                while (assumed != original);
            }
        }

        /// <summary>
        /// Same compare-exchange loop as PropertiesChanged, applied to volumeChanged.
        /// </summary>
        internal event EventHandler<VolumeMixerItemEventArgs> VolumeChanged
        {
            add
            {
                EventHandler<VolumeMixerItemEventArgs> original, assumed;
                original = this.volumeChanged;
                do
                {
                    assumed = original;
                    original = System.Threading.Interlocked.CompareExchange(ref this.volumeChanged, assumed + value, assumed);
                }
                while (assumed != original);
            }

            remove
            {
                EventHandler<VolumeMixerItemEventArgs> original,assumed;
                original = this.volumeChanged;
                do
                {
                    assumed = original;
                    original = System.Threading.Interlocked.CompareExchange(ref this.volumeChanged, assumed - value, assumed);
                }
                while (assumed != original);
            }
        }

        /// <summary>
        /// Divides by 100 to get the fraction, so 75 becomes 0.75; the value goes straight to the
        /// subclass without the clamping ChangeVolume does, and Volume itself is not updated here.
        /// </summary>
        public bool SetVolume(Int32 volume)
        {
            try
            {
                this.SetVolumeInternal(volume / 100f);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error setting volume for mixer item " + this.Id);
                return false;
            }
        }

        public bool ChangeVolume(Int32 delta)
        {
            try
            {
                // Unmuting happens before the volume check, so a step that leaves the volume
                // unchanged still unmutes.
                if (this.Mute)
                {
                    this.SetMuteInternal(false);
                }

                // Works from the cached Volume; with Volume 40 and delta 5, 45 is computed and
                // sent as 0.45.
                Int32 volume = Helpers.MinMax(this.Volume + delta, 0, 100);
                // No call is made when the clamped result equals the current volume, such as
                // stepping further at an end of the range.
                if (volume != this.Volume)
                {
                    this.SetVolumeInternal(volume / 100f);
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error setting volume for mixer item " + this.Id);
                return false;
            }
        }

        public bool SetMute(Boolean mute)
        {
            try
            {
                this.SetMuteInternal(mute);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error setting mute for mixer item " + this.Id);
                return false;
            }
        }

        public bool ToggleMute()
        {
            try
            {
                // Toggles from the cached Mute, as last recorded by UpdateVolumeAndMute.
                this.SetMuteInternal(!this.Mute);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error toggling mute for mixer item " + this.Id);
                return false;
            }
        }

        /// <summary>
        /// Called by Dispose(Boolean), which logs any exception it throws.
        /// </summary>
        public abstract void Close();

        protected abstract void SetVolumeInternal(Single volume);
        protected abstract void SetMuteInternal(Boolean mute);

        protected bool UpdateDisplayNameAndIcon(String displayName, Byte[] icon, Boolean raiseEvent)
        {
            try
            {
                // The icon is compared by reference, so a new array with identical bytes still
                // counts as a change.
                var changed = this.DisplayName != displayName || this.Icon != icon;

                this.DisplayName = displayName;
                this.Icon = icon;

                if (raiseEvent && changed)
                {
                    // Copying the field first means a handler removed on another thread between
                    // the null check and the call cannot leave a null to invoke.
                    var handler = this.propertiesChanged;
                    if (handler != null)
                    {
                        Helpers.BeginInvoke(
                            handler,
                            this,
                            new VolumeMixerItemEventArgs(this.Id, this.DisplayName, this.Icon, this.Volume, this.Mute));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error updating FriendlyName and/or Icon for mixer item " + this.Id);
                return false;
            }
        }

        protected bool UpdateVolumeAndMute(Single volume, Boolean mute, Boolean raiseEvent)
        {
            try
            {
                // Example: 0.456 gives 45.6, rounded to 46; 0.125 gives 12.5, which Math.Round
                // rounds to even, 12; anything rounding above 100 is capped at 100.
                var newVolume = Math.Min(Convert.ToInt32(Math.Round(volume * 100f)), 100);
                // Compared before assignment so the event fires only for a real change.
                var changed = (this.Volume != newVolume || this.Mute != mute);

                this.Volume = newVolume;
                this.Mute = mute;

                if (raiseEvent && changed)
                {
                    var handler = this.volumeChanged;
                    if (handler != null)
                    {
                        Helpers.BeginInvoke(
                            handler,
                            this,
                            new VolumeMixerItemEventArgs(this.Id, this.DisplayName, this.Icon, this.Volume, this.Mute));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error updating volume and/or mute for mixer item " + this.Id);
                return false;
            }
        }

        /// <summary>
        /// Returns null for a null or empty path, when extraction yields no icon, or after logging
        /// an exception; the extracted object is disposed once its bytes are copied.
        /// </summary>
        protected byte[] GetIconFromPath(String iconPath)
        {
            try
            {
                if (!String.IsNullOrEmpty(iconPath))
                {
                    using (var icon = ResourceFile.ExtractIcon(iconPath, true))
                    {
                        return icon?.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error getting icon from path " + iconPath);
            }

            return null;
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Close runs whether entry came from Dispose or the finalizer; because its exception
            // is caught, _disposed is still set afterwards.
            if (!this._disposed)
            {
                try
                {
                    this.Close();
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "Error closing audio session");
                }

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);

            // After explicit disposal the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        ~VolumeMixerItem()
        {
            // Covers items that were never disposed explicitly.
            this.Dispose(false);
        }
    }

    /// <summary>
    /// Identifies a device by id and whether it is an input device.
    /// </summary>
    public class VolumeMixerDeviceEventArgs : EventArgs
    {
        public String Id { get; }
        public Boolean IsInputDevice { get; }

        public VolumeMixerDeviceEventArgs(String id, Boolean isInputDevice)
        {
            this.Id = id;
            this.IsInputDevice = isInputDevice;
        }
    }

    /// <summary>
    /// Immutable snapshot of an item's state, built at the moment an event is raised.
    /// </summary>
    public class VolumeMixerItemEventArgs : EventArgs
    {
        public String Id { get; }
        public String DisplayName { get; }
        public Byte[] Icon { get; }
        public Int32 Volume { get; }
        public Boolean Mute { get; }

        public VolumeMixerItemEventArgs(String id, String displayName, Byte[] icon, Int32 volume, Boolean mute)
        {
            this.Id = id;
            this.DisplayName = displayName;
            this.Icon = icon;
            this.Volume = volume;
            this.Mute = mute;
        }
    }
}
