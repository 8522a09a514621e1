/*
 * Contract for a disposable string-message link to a plugin: connection state is exposed as a
 * property and as events, messages are sent one-way or with a reply, and incoming messages arrive
 * as events.
 */
namespace Zalbevan
{
    using System;

    public interface IPluginCommunication : IDisposable
    {
        #region Properties

        bool IsConnected { get; }

        #endregion

        #region Events

        event EventHandler<EventArgs> Connected;
        event EventHandler<EventArgs> Disconnected;
        event EventHandler<MessageEventArgs> EventReceived;

        #endregion

        #region Methods

        void Init(String portFilePath);
        void Connect();
        void Disconnect();
        void Send(String message);
        /// <summary>
        /// When omitted, the timeout is 5 * 1000 = 5000 milliseconds.
        /// </summary>
        String SendAndReceive(String message, Int32 millisecondsTimeout = 5 * 1000);

        #endregion
    }
}
