/*
 * Sets up the two-way local link. Connect starts an event listener and a command receiver on two
 * ports from NetworkHelpers.GetFreeTcpPort, then writes both ports to a file named "port" in the
 * plugin data folder. The command sender connects only when an "echo" event arrives with the port
 * to send to. Connected is true only while all three parts report connected. A "disconnect" event
 * tears everything down, and ConnectionChanged is raised after a successful echo connection and
 * after each disconnect event.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.IO;

    public class ConnectionManager : IConnectionManager
    {
        public bool Connected => this._eventListener.Connected && this._commandListener.Connected && this._commandSender.Connected;

        public event EventHandler<Boolean> ConnectionChanged;

        public ConnectionManager(IAbletonEventListener eventListener, IAbletonCommandReceiver commandListener, IAbletonCommandSender commandSender)
        {
            _eventListener = eventListener;
            _commandListener = commandListener;
            _commandSender = commandSender;

            // The handler is attached in the constructor and never removed, so events are handled
            // for as long as the listener delivers them.
            _eventListener.EventReceived += EventReceivedCallback;
        }

        public void Connect()
        {
            var eventPort = NetworkHelpers.GetFreeTcpPort();
            var commandPort = NetworkHelpers.GetFreeTcpPort();

            this._eventListener.Connect(eventPort);
            this._commandListener.Connect(commandPort);

            // The event port goes on the first line and the command port on the second. A write
            // failure is rethrown after both listeners have already started.
            WritePortsToFile(eventPort, commandPort, PortFileName);
        }

        public void Disconnect()
        {
            // The file is removed first, and DeleteFile rethrows, so if removal fails none of the
            // three parts is disconnected.
            DeleteFile(PortFileName);

            this._eventListener.Disconnect();
            this._commandListener.Disconnect();
            this._commandSender.Disconnect();
        }

        private void EventReceivedCallback(Object sender, AbletonEvent abletonEvent)
        {
            switch (abletonEvent.EventName)
            {
                case "echo":
                    {
                        // Args[0] must hold a decimal port. A missing or non-numeric argument
                        // throws from the indexing or from Int32.Parse inside this handler.
                        var port = Int32.Parse(abletonEvent.Args[0]);
                        if (this.TryConnectSender(port))
                        {
                            // Raised only when the sender connected. A failed attempt is logged in
                            // TryConnectSender and raises no event.
                            this.ConnectionChanged?.Invoke(this, this.Connected);
                        }
                        break;
                    }

                case "disconnect":
                    this.Disconnect();
                    this.ConnectionChanged?.Invoke(this, this.Connected);
                    return;
            }
        }

        private Boolean TryConnectSender(Int32 port)
        {
            try
            {
                this._commandSender.Connect(port);
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Zalbevan.AbletonPlugin.TryConnectSender");
                return false;
            }
            return true;
        }

        private static void WritePortsToFile(Int32 eventListenerPort, Int32 commandListenerPort, String fileName)
        {
            try
            {
                if (!Directory.Exists(FileSystemHelper.AbletonPluginDataFolder))
                {
                    Directory.CreateDirectory(FileSystemHelper.AbletonPluginDataFolder);
                }

                var filePath = Path.Combine(FileSystemHelper.AbletonPluginDataFolder, fileName);

                // Overwrites any existing file, so the other side always reads the latest port
                // pair.
                File.WriteAllLines(filePath, new[] { eventListenerPort.ToString(), commandListenerPort.ToString() });
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Zalbevan.AbletonPlugin.WritePortToFile");
                throw;
            }
        }

        private static void DeleteFile(String fileName)
        {
            try
            {
                var path = Path.Combine(FileSystemHelper.AbletonPluginDataFolder, fileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Zalbevan.AbletonPlugin.DeleteFile");
                throw;
            }
        }


        private readonly IAbletonEventListener _eventListener;
        private readonly IAbletonCommandReceiver _commandListener;
        private readonly IAbletonCommandSender _commandSender;

        private const String PortFileName = "port";
    }
}
