namespace EvteFen
{
    using System;
    using System.Reflection;

    using EvteFen = Zalbevan.EvteFen;

    /// <summary>
    /// The base of the handlers that a WebSocketMultiServer endpoint serves: each public method
    /// "Object Name(WebSocketMultiServerRequest)" answers the requests named so. When the endpoint
    /// starts, it calls the handler's Init(INativeApi, EvteFen, Action&lt;String, Object&gt;) (the last
    /// sends an event to the endpoint's clients), then Start; when it stops, Stop, then Uninit.
    /// </summary>
    public abstract class WebSocketMultiServerMessageHandler
    {
        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        /// <summary>
        /// Calls the handler's method of that name with these arguments; a handler without one has
        /// nothing to do there.
        /// </summary>
        public void InvokeMethod(String methodName, INativeApi nativeApi, EvteFen evteFen, Action<String, Object> sendEvent)
        {
            var method = this.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                                                  new[] { typeof(INativeApi), typeof(EvteFen), typeof(Action<String, Object>) }, null);
            method?.Invoke(this, new Object[] { nativeApi, evteFen, sendEvent });
        }
    }
}
