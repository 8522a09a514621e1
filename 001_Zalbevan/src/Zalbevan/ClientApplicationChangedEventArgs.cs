namespace Zalbevan
{
    using System;

    /// <summary>
    /// Whether the client application is active and runs after the change.
    /// </summary>
    public class ClientApplicationChangedEventArgs : EventArgs
    {
        public Boolean ApplicationActive { get; }

        public Boolean ApplicationRunning { get; }

        public ClientApplicationChangedEventArgs(Boolean applicationActive, Boolean applicationRunning)
        {
            this.ApplicationActive = applicationActive;
            this.ApplicationRunning = applicationRunning;
        }

        /// <summary>
        /// The process that started or stopped; 0 for a change of the foreground.
        /// </summary>
        public Int32 ProcessId { get; }

        public ClientApplicationChangedEventArgs(Boolean applicationActive, Boolean applicationRunning, Int32 processId)
            : this(applicationActive, applicationRunning)
        {
            this.ProcessId = processId;
        }
    }
}
