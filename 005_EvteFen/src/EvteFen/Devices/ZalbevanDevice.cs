/*
 * Device description that can also be disposed; disposal only sets a private flag, so repeat
 * Dispose calls change nothing further.
 */
namespace EvteFen.Devices
{
    using System;

    public abstract class ZalbevanDevice : DeviceInfo, IDisposable
    {
        private Boolean _disposed;

        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._disposed)
            {
                this._disposed = true;
            }
        }

        public void Dispose() => this.Dispose(true);
    }
}
