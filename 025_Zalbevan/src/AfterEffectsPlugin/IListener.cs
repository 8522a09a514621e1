using System;

namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// The server for the events of the After Effects plug-in (Listener).
    /// </summary>
    public interface IListener
    {
        event EventHandler<MessageEventArgs> EventReceived;

        void StartListening();

        void StopListening();
    }
}
