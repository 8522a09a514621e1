namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// Base of the plug-ins that drive an Adobe application through two links on loopback: the
    /// application's control-surface plug-in, on the port that "socket.port" in the plug-in's data
    /// folder names, and its CEP panel, which runs ExtendScript scripts, on the port that "cep.port"
    /// there names. While the application runs, a timer connects both every 5 s until they are up.
    /// Admin installation puts the panel into the CEP extensions folder and the control-surface
    /// plug-in into the application's "Plug-Ins/ControlSurface" folder.
    /// </summary>
    public abstract class ControlSurfacePlugin : Plugin
    {
        private const Int32 ResponseTimeoutMs = 5000;

        private readonly ControlSurfaceConnection _cepConnection = new ControlSurfaceConnection();

        private readonly Object _parametersLocker = new Object();

        private System.Timers.Timer _connectionTimer;

        /// <summary>
        /// The link to the application's control-surface plug-in.
        /// </summary>
        protected ControlSurfaceConnection ControlSurfaceConnection { get; } = new ControlSurfaceConnection();

        public override void Load()
        {
            this.ControlSurfaceConnection.Init(Path.Combine(this.GetPluginDataDirectory(), "socket.port"));
            this._cepConnection.Init(Path.Combine(this.GetPluginDataDirectory(), "cep.port"));

            this._connectionTimer = new System.Timers.Timer(5000);
            this._connectionTimer.Elapsed += (s, e) => this.Connect();

            this.ControlSurfaceConnection.Connected += this.OnConnected;
            this._cepConnection.Connected += this.OnConnected;
            this.ControlSurfaceConnection.Disconnected += (s, e) => this._connectionTimer.Start();
            this._cepConnection.Disconnected += (s, e) => this._connectionTimer.Start();

            this.ClientApplication.ApplicationStarted += (s, e) => this._connectionTimer.Start();
            this.ClientApplication.ApplicationStopped += (s, e) =>
            {
                this.Disconnect();
                this._connectionTimer.Stop();
            };

            if (this.ClientApplication.IsRunning())
            {
                this._connectionTimer.Start();
            }
        }

        /// <summary>
        /// Disconnecting restarts the timer through the Disconnected handlers, so it is stopped last.
        /// </summary>
        public override void Unload()
        {
            this.Disconnect();
            this._connectionTimer?.Stop();
        }

        //#######################################################################

        /// <summary>
        /// Runs an ExtendScript script in the application through the CEP panel and gives back its
        /// result as text, "" when the panel does not answer. The panel takes one line per message,
        /// so the script, which spans lines, goes as a JSON string.
        /// </summary>
        protected String SendCepScript(String script)
            => this._cepConnection.SendAndReceive(JsonHelpers.SerializeObject(script), ResponseTimeoutMs);

        /// <summary>
        /// Returns the cached array when it was read from the application and is not empty;
        /// otherwise reads the text from the application through the reader (only while the panel
        /// is connected) and saves it to "Cache/&lt;name&gt;.txt" in the plug-in's data folder, or
        /// reads that file when the application gave nothing, and parses the text. The read flag and
        /// the array are passed by ref so that each list keeps its state in its own fields.
        /// </summary>
        protected PluginActionParameter[] GetCachedParameters(
            String parametersName,
            ref Boolean parametersRead,
            ref PluginActionParameter[] parameters,
            Func<String> readAction,
            Func<String, PluginActionParameter[]> parseAction)
        {
            lock (this._parametersLocker)
            {
                if (parametersRead && parameters != null && parameters.Length > 0)
                {
                    return parameters;
                }

                Tracer.Trace($"Reading '{parametersName}' parameters");

                var parametersString = "";
                if (!parametersRead && this._cepConnection.IsConnected)
                {
                    parametersString = readAction();
                    parametersRead = !String.IsNullOrEmpty(parametersString);
                }

                var cacheFilePath = Path.Combine(this.GetPluginDataDirectory(), "Cache", parametersName + ".txt");
                if (String.IsNullOrEmpty(parametersString))
                {
                    parametersString = IoHelpers.ReadTextFile(cacheFilePath) ?? "";
                    Tracer.Trace($"Parameters read from cache");
                }
                else
                {
                    Tracer.Trace($"Parameters read from application");
                    IoHelpers.WriteTextFile(cacheFilePath, parametersString);
                }

                parameters = parseAction(parametersString);
                return parameters;
            }
        }

        //#######################################################################

        /// <summary>
        /// Unpacks the panel archive into the CEP extensions folder, in place of an earlier copy.
        /// </summary>
        protected Boolean InstallCepPanel()
        {
            var panelDirectory = this.GetCepPanelDirectory();
            try
            {
                Tracer.Trace($"Installing the CEP panel into '{panelDirectory}'");
                IoHelpers.DeleteDirectory(panelDirectory);
                using (var temporaryDirectory = new TemporaryDirectory())
                {
                    var archivePath = temporaryDirectory.MakeFilePath("CepPanel.zip");
                    this.Assembly.ExtractFile($"Zalbevan.Payload.{this.Name}CepPanel.zip", archivePath);
                    return ZipHelpers.ExtractToDirectory(archivePath, panelDirectory);
                }
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot install the CEP panel", e);
                return false;
            }
        }

        protected Boolean UninstallCepPanel() => IoHelpers.DeleteDirectory(this.GetCepPanelDirectory());

        /// <summary>
        /// Writes the control-surface plug-in into the installed application's folder; false when
        /// the application is not installed.
        /// </summary>
        protected Boolean InstallControlSurfacePlugin()
        {
            var filePath = this.GetControlSurfacePluginFilePath();
            if (filePath == null)
            {
                Tracer.Warning("Cannot install the control-surface plug-in: the application is not installed");
                return false;
            }

            try
            {
                Tracer.Trace($"Installing the control-surface plug-in as '{filePath}'");
                IoHelpers.EnsureFileDirectoryExists(filePath);
                this.Assembly.ExtractFile($"Zalbevan.Payload.{this.Name}ClientPlugin.acsrf", filePath);
                return true;
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot install the control-surface plug-in", e);
                return false;
            }
        }

        protected Boolean UninstallControlSurfacePlugin()
        {
            var filePath = this.GetControlSurfacePluginFilePath();
            return filePath == null || !File.Exists(filePath) || IoHelpers.DeleteFile(filePath);
        }

        //#######################################################################

        private void Connect()
        {
            if (!this.ControlSurfaceConnection.IsConnected)
            {
                this.ControlSurfaceConnection.Connect();
            }

            if (!this._cepConnection.IsConnected)
            {
                this._cepConnection.Connect();
            }
        }

        private void Disconnect()
        {
            this.ControlSurfaceConnection.Disconnect();
            this._cepConnection.Disconnect();
        }

        private void OnConnected(Object sender, EventArgs e)
        {
            if (this.ControlSurfaceConnection.IsConnected && this._cepConnection.IsConnected)
            {
                this._connectionTimer.Stop();
            }
        }

        private String GetCepPanelDirectory() => Path.Combine(
            Helpers.IsMacintosh() ? Path.Combine("/Library", "Application Support") : Path.Combine(Win32Helpers.GetProgramFiles32(), "Common Files"),
            "Adobe", "CEP", "extensions", "Zalbevan." + this.Name);

        private String GetControlSurfacePluginFilePath()
            => (this.ClientApplication as AdobeClientApplication)?.LatestInstalledVersion?.InstallationDirectory is String directory
                ? Path.Combine(directory, "Plug-Ins", "ControlSurface", "Ralvivio.acsrf")
                : null;
    }
}
