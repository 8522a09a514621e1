namespace Zalbevan
{
    using System;
    using System.IO;

    using Zalbevan.SimpleWebSocket;

    public class ControlBusClient : SimpleWebSocketClient
    {
        // Second words of ControlBusServer's commands (005), as its help text lists them.
        public const String CONTROL_COMMAND_OPEN = "open";
        public const String CONTROL_COMMAND_CLOSE = "close";
        public const String CONTROL_COMMAND_REFRESH = "refresh";
        public const String CONTROL_INFO_VERSION = "version";
        public const String CONTROL_INFO_OPERATING_SYSTEM = "operatingsystem";
        public const String CONTROL_INFO_VALIDATION = "validation";
        public const String CONTROL_PLUGIN_LIST = "list";
        public const String CONTROL_PLUGIN_UNLOAD = "unload";
        public const String CONTROL_PLUGIN_PLUGIN_INSTALLATION_EVENT = "installevent";
        public const String CONTROL_PLUGIN_LOAD_PLUGIN = "load";
        public const String CONTROL_PLUGIN_INSTALL_FROM_MARKETPLACE = "install";
        public const String CONTROL_PACKAGE_INSTALL = "install";
        public const String CONTROL_PACKAGE_INSTALL_SHOW_RESULT = "installshowresult";
        public const String CONTROL_PACKAGE_UNINSTALL = "uninstall";

        public static String GetPortFileName()
        {
            return Path.Combine(Helpers.GetZalbevanDataDirectory(), "SystemCore", ControlBus.SharedConstants.PortFileName);
        }

        /// <summary>
        /// Returns false rather than throwing when the port file is missing, unparsable or the
        /// connection fails; the reason is only traced.
        /// </summary>
        public Boolean Connect()
        {
            var portFileName = GetPortFileName();

            // Trim drops a trailing newline or spaces so TryParse accepts the file content; a null
            // result also makes TryParse fail.
            var portString = IoHelpers.ReadTextFile(portFileName)?.Trim();

            if (!Int32.TryParse(portString, out var port))
            {
                Tracer.Error("ControlBusClient failed to read Tcp port from file.");

                return false;
            }

            // Always connects to the local host on the port read from the file, at the path
            // ControlBusServer listens on.
            if (!base.Connect($"ws://{ControlBus.SharedConstants.WebSocketLocalhost}:{port}/service/control"))
            {
                Tracer.Error("ControlBusClient failed to connect to Tcp port.");

                return false;
            }

            return true;
        }

        public void StopZalbevan()
        {
            this.Send(ControlBus.SharedConstants.StopCommand);
        }

        /// <summary>
        /// Asks the running service to open its configuration window; false when no service answered OK.
        /// </summary>
        public static Boolean OpenConfigurationWindow()
        {
            using (var client = new ControlBusClient())
            {
                return client.Connect() && client.SendAndReceiveOk(ControlBus.SharedConstants.ShowConfigurationCommand);
            }
        }

        /// <summary>
        /// Asks the running service to close its configuration window; false when no service answered OK.
        /// </summary>
        public static Boolean CloseConfigurationWindow()
        {
            using (var client = new ControlBusClient())
            {
                return client.Connect() && client.SendAndReceiveOk("config " + CONTROL_COMMAND_CLOSE);
            }
        }
    }
}
