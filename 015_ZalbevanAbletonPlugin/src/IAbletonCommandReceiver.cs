namespace Zalbevan.AbletonPlugin
{
    using System;

    /// <summary>
    /// Listens on a local port for the script's replies to commands, kept by command id.
    /// </summary>
    public interface IAbletonCommandReceiver
    {
        Boolean Connected { get; }

        /// <summary>
        /// The reply to the command of that id, or null when none came within the timeout (ms).
        /// </summary>
        AbletonCommand ReceiveCommand(Guid commandId, Int32 timeout);

        void WaitForAnyMessage(Int32 timeout);

        void Connect(Int32 port);

        void Disconnect();
    }
}
