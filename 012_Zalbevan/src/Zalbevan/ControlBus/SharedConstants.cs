namespace Zalbevan.ControlBus
{
    using System;

    /// <summary>
    /// What the control-bus client and ControlBusServer (005) share: the port file name, the host, and
    /// the commands in the server's own words.
    /// </summary>
    public static class SharedConstants
    {
        /// <summary>
        /// Name of the file in the data folder's SystemCore folder that holds the server's port.
        /// </summary>
        public const String PortFileName = "ControlBus.port";

        public const String WebSocketLocalhost = "localhost";

        /// <summary>
        /// The server's only command that stops the service ("installplugin setclosetype"); it leaves
        /// the configuration window open.
        /// </summary>
        public const String StopCommand = "installplugin setclosetype";

        public const String ShowConfigurationCommand = "config " + ControlBusClient.CONTROL_COMMAND_OPEN;
    }
}
