/*
 * Immutable event data holding a window handle plus the process id and thread id given to the
 * constructor; the properties have only getters, so nothing changes after construction.
 */
namespace Zalbevan
{
    using System;

    public class ForegroundWatcherEventArgs : EventArgs
    {
        public IntPtr WindowHandle { get; }

        public UInt32 ProcessId { get; }

        public UInt32 ThreadId { get; }

        public ForegroundWatcherEventArgs(IntPtr windowHandle, UInt32 processId, UInt32 threadId)
        {
            this.WindowHandle = windowHandle;
            this.ProcessId = processId;
            this.ThreadId = threadId;
        }
    }
}
