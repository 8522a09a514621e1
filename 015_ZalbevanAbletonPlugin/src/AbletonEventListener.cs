/*
 * Turns each listener message into one AbletonEvent and raises EventReceived with it; messages
 * that fail to parse are logged and dropped.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;

    public class AbletonEventListener : ListenerBase, IAbletonEventListener
    {
        public Boolean Connected => this.IsListening;

        public event EventHandler<AbletonEvent> EventReceived;

        public void Connect(Int32 port) => this.StartListening(port);

        public void Disconnect() => this.StopListening();

        protected override void ProcessMessage(String message)
        {
            try
            {
                var abletonEvent = JsonConvert.DeserializeObject<AbletonEvent>(message);
                // With no subscribers the parsed event is simply discarded.
                this.EventReceived?.Invoke(this, abletonEvent);
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, "The message could not be processed");
            }
        }
    }
}
