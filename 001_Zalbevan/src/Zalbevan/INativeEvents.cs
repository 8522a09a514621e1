namespace Zalbevan
{
    using System;

    /// <summary>
    /// Process and foreground-window events of the native layer.
    /// </summary>
    public interface INativeEvents
    {
        event EventHandler<ProcessWatcherEventArgs> ProcessStarted;

        event EventHandler<ProcessWatcherEventArgs> ProcessExited;

        event EventHandler<ForegroundWatcherEventArgs> ForegroundChanged;
    }
}
