namespace Zalbevan
{
    using System;

    /// <summary>
    /// The process and foreground events of the native layer: handlers are added to the watchers
    /// themselves, so the events come with the watcher as sender.
    /// </summary>
    public class NativeEvents : INativeEvents
    {
        private readonly ProcessWatcher _processWatcher;

        private readonly ForegroundWatcher _foregroundWatcher;

        public NativeEvents(ProcessWatcher processWatcher, ForegroundWatcher foregroundWatcher)
        {
            this._processWatcher = processWatcher;
            this._foregroundWatcher = foregroundWatcher;
        }

        public event EventHandler<ProcessWatcherEventArgs> ProcessStarted
        {
            add => this._processWatcher.ProcessStarted += value;
            remove => this._processWatcher.ProcessStarted -= value;
        }

        public event EventHandler<ProcessWatcherEventArgs> ProcessExited
        {
            add => this._processWatcher.ProcessExited += value;
            remove => this._processWatcher.ProcessExited -= value;
        }

        public event EventHandler<ForegroundWatcherEventArgs> ForegroundChanged
        {
            add => this._foregroundWatcher.ForegroundChanged += value;
            remove => this._foregroundWatcher.ForegroundChanged -= value;
        }
    }
}
