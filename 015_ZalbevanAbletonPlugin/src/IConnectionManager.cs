namespace Zalbevan.AbletonPlugin
{
    using System;

    /// <summary>
    /// The link to the application's script; ConnectionChanged tells whether it is up.
    /// </summary>
    public interface IConnectionManager
    {
        Boolean Connected { get; }

        event EventHandler<Boolean> ConnectionChanged;

        void Connect();

        void Disconnect();
    }
}
