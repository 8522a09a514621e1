namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Sends commands to the script's own port.
    /// </summary>
    public interface IAbletonCommandSender
    {
        Boolean Connected { get; }

        void Send(AbletonCommand command);

        /// <summary>
        /// Sends the command and gives the script's reply to it, or null after the timeout.
        /// </summary>
        Task<AbletonCommand> SendAndReceiveAsync(AbletonCommand command, Int32 timeoutMilliseconds = 5000);

        void Connect(Int32 port);

        void Disconnect();
    }
}
