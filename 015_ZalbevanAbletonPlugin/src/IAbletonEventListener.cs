namespace Zalbevan.AbletonPlugin
{
    using System;

    /// <summary>
    /// Listens on a local port for the events of the application's script.
    /// </summary>
    public interface IAbletonEventListener
    {
        Boolean Connected { get; }

        event EventHandler<AbletonEvent> EventReceived;

        void Connect(Int32 port);

        void Disconnect();
    }
}
