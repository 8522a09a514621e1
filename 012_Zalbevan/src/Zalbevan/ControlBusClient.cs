namespace Zalbevan
{
    using System;
    using System.IO;

    using Zalbevan.SimpleWebSocket;

    public class ControlBusClient : SimpleWebSocketClient
    {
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

            // Always connects to the local host on the port read from the file.
            if (!base.Connect($"ws://{ControlBus.SharedConstants.WebSocketLocalhost}:{port}/"))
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

        public void OpenConfigurationWindow()
        {
            this.Send(ControlBus.SharedConstants.ShowConfigurationCommand);
        }
    }
}
