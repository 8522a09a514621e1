/*
 * Immutable event data pairing a process id with a process name, both fixed at construction.
 */
namespace Zalbevan
{
    using System;

    public class ProcessWatcherEventArgs : EventArgs
    {
        public UInt32 ProcessId { get; }

        public String ProcessName { get; }

        public ProcessWatcherEventArgs(UInt32 processId, String processName)
        {
            this.ProcessId = processId;
            this.ProcessName = processName;
        }
    }
}
