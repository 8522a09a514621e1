/*
 * Installs and uninstalls plugin packages while the Zalbevan service is stopped, and relays text
 * commands to the running service over a shared control bus connection. An install or uninstall
 * first starts an InstallPluginWebSocketServer and announces its port to the service. It then
 * stops the service, removes any existing copy of the plugin, and for an install copies in the new
 * files and runs the package's install method. Once the service has been stopped, the outcome is
 * written through PluginInstallationResult and the service is started again, whatever happens.
 * Commands go through SendServiceMessage, which opens the shared client on first use.
 */
namespace Zalbevan.IxnoMex
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    using Zalbevan.PluginInstaller;
    using global::EvteFen;

    /// <summary>
    /// Drives plugin install and uninstall against the running Zalbevan service. It stops the
    /// service, changes the plugin files, records the result and starts the service again, and it
    /// relays commands over the control bus.
    /// </summary>
    internal sealed class IxnoMex: IDisposable
    {
        /// <summary>
        /// Name passed to GetProcessId on Windows; on macOS the bundle identifier below is used
        /// instead.
        /// </summary>
        private const String ZalbevanProcessName = "Ralvivio";
        private const String ZalbevanBundleIdentifier = "com.zalbevan.Ralvivio";

        private readonly INativeApi _nativeApi;
        private readonly INativeMethods _nativeMethods;
        /// <summary>
        /// Shared connection used by SendServiceMessage; it is connected lazily on first send and
        /// released only by Dispose.
        /// </summary>
        private readonly ControlBusClient _controlBusClient = new ControlBusClient();

        public IxnoMex(INativeApi nativeApi)
        {
            this._nativeApi = nativeApi;
            // Native methods are fetched once here and reused for process lookup, window
            // activation, keyboard input and shell commands.
            this._nativeMethods = this._nativeApi.GetNativeMethods();
        }

        public void Dispose() => this._controlBusClient.Dispose();

        /// <summary>
        /// Returns true only when the package was unpacked, the old copy removed, the files copied
        /// and the install method succeeded. Failures before the service stop leave the service
        /// running and untouched.
        /// </summary>
        public Boolean InstallPlugin(String pluginPackageFilePath)
        {
            try
            {
                Tracer.Trace($"Install plugin '{pluginPackageFilePath}'");
                // The server lives for the whole install and is disposed only after the service
                // has been restarted in the finally block below.
                using (var webSocketServer = new InstallPluginWebSocketServer(this._nativeApi))
                {
                    if (StartWebSocketServer(webSocketServer) == false)
                    {
					    return false;
                    }

                    using (var tempDirectory = new TemporaryDirectory())
                    {
                        // The package is unpacked to a temporary directory first, so a package
                        // that cannot be unpacked or read fails before the service is stopped.
                        if (ZipHelpers.ExtractToDirectory(pluginPackageFilePath, tempDirectory.DirectoryPath) == false)
                        {
                            this.SendInstallPluginErrorMessage("Cannot unpack plugin");
                            return false;
                        }

                        var pluginPackageInstaller = new PluginPackageInstaller(this._nativeApi);
                        if (pluginPackageInstaller.ExtractMetadataFromDirectory(tempDirectory.DirectoryPath) == false)
                        {
                            this.SendInstallPluginErrorMessage("Cannot extract metadata");
                            return false;
                        }

                        // The plugin name comes from the package metadata, not from the file name,
                        // so it is known only after extraction.
                        webSocketServer.SetPluginName(pluginPackageInstaller.PluginName);
                        // If the stop fails, the error has already been reported and the method
                        // returns before the try below, so no result is written and no restart is
                        // attempted.
                        if (this.StopServiceWithoutStoppingUI() == false)
                        {
                            return false;
                        }

                        // Stays -1 on every path except the success at the end of this try, so
                        // early returns and exceptions are all recorded as failures.
                        var errorCode = -1;
                        try
                        {
                            // Removes any installed copy of the same plugin first; a plugin with
                            // no directory counts as already removed.
                            if (this.UninstallPlugin(pluginPackageInstaller.PluginName, webSocketServer) == false)
                            {
                                return false;
                            }

                            var pluginDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath(pluginPackageInstaller.PluginName);
                            tempDirectory.CopyAllTo(pluginDirectoryPath);

                            if (pluginPackageInstaller.CallInstallMethod() == false)
                            {
                                // A failed install method leaves no half-installed folder behind;
                                // the old copy is already gone at this point.
                                IoHelpers.DeleteDirectory(pluginDirectoryPath);
                                return false;
                            }

                            errorCode = 0;
                            return true;
                        }
                        catch (Exception e)
                        {
                            // Exceptions here are only logged, with no error message sent to the
                            // service as the outer catch does; after the finally block the method
                            // falls through to return false.
                            Tracer.Error(e, "Cannot install plugin");
                        }
                        finally
                        {
                            // Runs after every exit from the try, including the early returns, so
                            // the service is restarted even when the old copy could not be
                            // removed.
                            this.StartServiceAfterPluginInstallation(pluginPackageInstaller.PluginName, PluginInstallationOperation.Install, errorCode);
                        }
                    }
                }
            }
            catch (Exception ex3)
            {
                Tracer.Error(ex3, "Cannot install plugin");
                this.SendInstallPluginErrorMessage("Cannot install plugin");
            }

            return false;
        }

        /// <summary>
        /// Unlike InstallPlugin, the plugin name is known up front, so it is set on the WebSocket
        /// server before the server starts.
        /// </summary>
        public Boolean UninstallPlugin(String pluginName)
        {
            try
            {
                Tracer.Trace($"Uninstall plugin '{pluginName}'");
                using (var webSocketServer = new InstallPluginWebSocketServer(this._nativeApi))
                {
                    webSocketServer.SetPluginName(pluginName);
                    if (StartWebSocketServer(webSocketServer) == false)
                    {
					    return false;
                    }

                    if (this.StopServiceWithoutStoppingUI() == false)
                    {
                        return false;
                    }

                    var errorCode = -1;
                    try
                    {
                        // Maps the boolean to the same 0 or -1 convention that InstallPlugin
                        // records.
                        errorCode = this.UninstallPlugin(pluginName, webSocketServer) ? 0 : -1;
                    }
                    finally
                    {
                        this.StartServiceAfterPluginInstallation(pluginName, PluginInstallationOperation.Uninstall, errorCode);
                    }

                    return errorCode == 0;
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Cannot uninstall plugin");
                this.SendInstallPluginErrorMessage("Cannot uninstall plugin");
            }

            return false;
        }

        /// <summary>
        /// Returns true at once when the service is not running, so no stop message is sent.
        /// </summary>
        private Boolean StopServiceWithoutStoppingUI()
        {
            if (this.IsZalbevanRunning())
            {
                Tracer.Trace("Sending service stop message");
                // "installplugin setclosetype" stops the service and keeps the configuration window
                // open; it is the server's only stop, which StopService sends too.
                this.SendServiceMessage("installplugin setclosetype");

                if (this.WaitForServiceToStop() == false)
                {
                    this.SendInstallPluginErrorMessage("Cannot stop service");
                    return false;
                }
            }

            Tracer.Trace("Service is stopped");
            return true;
        }

        private Boolean StartWebSocketServer(InstallPluginWebSocketServer webSocketServer)
        {
            if (webSocketServer.Start() == false)
            {
                this.SendInstallPluginErrorMessage("Cannot start WebSocket server");
                return false;
            }

            // Tells the service which port the WebSocket server listens on; the send result is not
            // checked, and the method goes on after a fixed one-second pause.
            this.SendServiceMessage($"installplugin installevent {webSocketServer.Port}");
            Thread.Sleep(1000);
            return true;
        }

        /// <summary>
        /// Returns true when the plugin directory is absent or was deleted, and false when metadata
        /// cannot be read, the name found in the folder differs, deletion keeps failing, or an
        /// exception occurs.
        /// </summary>
        private Boolean UninstallPlugin(String pluginName, InstallPluginWebSocketServer webSocketServer)
        {
            try
            {
                Tracer.Trace($"Uninstalling plugin '{pluginName}'");
                var pluginDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath(pluginName);
                if (Directory.Exists(pluginDirectoryPath) == false)
                {
                    Tracer.Trace("Plugin directory does not exist");
                    return true;
                }

                var pluginPackageInstaller = new PluginPackageInstaller(this._nativeApi);
                if (pluginPackageInstaller.ExtractMetadataFromDirectory(pluginDirectoryPath) == false)
                {
                    return false;
                }

                // Case-insensitive check that the folder found for this name holds that plugin, so
                // a mismatched folder is never deleted.
                if (pluginName.EqualsNoCase(pluginPackageInstaller.PluginName) == false)
                {
                    Tracer.Error($"Plugin names do not match : '{pluginName}' '{pluginPackageInstaller.PluginName}'");
                    return false;
                }

                // The service tool runs the plugin's uninstall call on the installed folder; its
                // result is ignored and deletion goes ahead after a two-second wait.
                ServiceTool.TryRunServiceTool($"do-uninstall-plugin-call \"{pluginPackageInstaller.PluginDirectoryPath}\"");
                Thread.Sleep(2000);
                // Up to 30 attempts one second apart, about 30 seconds after the initial wait,
                // before giving up with false.
                for (var i = 0; i < 30; i++)
                {
                    Tracer.Trace($"Deleting plugin directory, try {i}");
                    if (pluginPackageInstaller.DeletePluginDirectory())
                    {
                        Tracer.Trace($"Plugin '{pluginName}' fully uninstalled");
                        return true;
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Cannot uninstall plugin");
            }

            return false;
        }

        /// <summary>
        /// The uninstall method runs only if metadata was extracted from the given path, because
        /// &amp;&amp; stops at the first false.
        /// </summary>
        public Boolean CallUninstallMethod(String pluginPackageFilePath)
        {
            try
            {
                var pluginPackageInstaller = new PluginPackageInstaller(this._nativeApi);
                return pluginPackageInstaller.ExtractMetadataFromDirectory(pluginPackageFilePath) &&
                       pluginPackageInstaller.CallUninstallMethod();
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Error calling Uninstall method");
            }

            return false;
        }

        private void StartServiceAfterPluginInstallation(String pluginName, PluginInstallationOperation operation, Int32 errorCode)
        {
            // The result is written before the start is attempted, and the start's own outcome is
            // not passed back to the caller.
            PluginInstallationResult.Write(pluginName, operation, errorCode);
            this.StartService();
        }

        private void SendInstallPluginErrorMessage(String errorMessage)
        {
            // Errors travel to the service as the 'installplugin reporterror' command followed by
            // the message text; if the send fails, only the log keeps the error.
            var m = $"installplugin reporterror {errorMessage}";
            Tracer.Error($"Sending '{m}'");
            this.SendServiceMessage(m);
        }

        /// <summary>
        /// The start is attempted only if the stop succeeded.
        /// </summary>
        public Boolean RestartService() => this.StopService() && this.StartService();

        /// <summary>
        /// True at once when nothing is running; otherwise the stop command must be accepted and
        /// the process must exit within the default 60 second wait.
        /// </summary>
        public Boolean StopService() => this.IsZalbevanRunning() == false || (this.SendServiceStopRequest() && this.WaitForServiceToStop());

        private Boolean IsZalbevanRunning()
        {
            // Windows looks up the process by name, macOS by bundle identifier, where any id above
            // zero means running; elsewhere LoupeTool finds the service by its command line.
            var isRunning = Helpers.IsWindows() || Helpers.IsMacintosh()
                ? this._nativeMethods.GetProcessId(Helpers.IsWindows() ? ZalbevanProcessName : ZalbevanBundleIdentifier) > 0
                : LoupeTool.IsZalbevanRunning();
            Tracer.Trace($"Zalbevan is running {isRunning}");
            return isRunning;
        }

        private Boolean SendServiceStopRequest() => this.SendServiceMessage(ControlBus.SharedConstants.StopCommand);

        private Boolean WaitForServiceToStop(Int32 timeoutInMilliseconds = 60000)
        {
            Tracer.Trace("Waiting Zalbevan to stop");
            // With the 60000 ms default this gives 240 checks 250 ms apart. Math.Max keeps at
            // least one check: a 100 ms timeout gives 100 / 250 = 0, which is raised to 1.
            var numberOfRetries = Math.Max(1, Convert.ToInt32(timeoutInMilliseconds / 250));
            for (var i = 0; i < numberOfRetries; i++)
            {
                if (this.IsZalbevanRunning() == false)
                {
                    return true;
                }

                Thread.Sleep(250);
            }

            Tracer.Error($"Zalbevan is still running after {timeoutInMilliseconds:N0} ms");
            return false;
        }

        public Boolean StartService(String parameters = "")
        {
            // An already running service counts as started, and the parameters are then not
            // applied.
            if (this.IsZalbevanRunning() == false)
            {
                if (Helpers.IsWindows())
                {
                    var zalbevanExecutablePath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), "Ralvivio.exe");
                    // On Windows, Ralvivio.exe is launched from the binary directory, and the
                    // method fails early if the file is missing.
                    if (File.Exists(zalbevanExecutablePath) == false)
                    {
                        Tracer.Warning("Zalbevan executable not found");
                        return false;
                    }

                    // Debug builds on Windows start the service through an open IDE window titled
                    // for the RalvivioWin solution, by pressing F5 there. If none matches, or that
                    // fails, the executable is launched as usual.
                    if (Helpers.IsDebugBuild())
                    {
                        try
                        {
                            var visualStudioProcesses = Process.GetProcessesByName(@"devenv");
                            foreach (var visualStudioProcess in visualStudioProcesses)
                            {
                                if (visualStudioProcess.MainWindowTitle.EqualsNoCase("RalvivioWin - Microsoft Visual Studio"))
                                {
                                    Tracer.Trace("Starting debugger");
                                    this._nativeMethods.ActivateProcess(visualStudioProcess.Id);
                                    this._nativeMethods.SendKeyboardShortcut(VirtualKeyCode.VK_F5);
                                    return true;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Tracer.Warning(e, "Cannot start debugger");
                        }
                    }

                    // Reached when no matching IDE window was found or the IDE attempt threw.
                    return Helpers.StartProcess(zalbevanExecutablePath, parameters, false);
                }

                // Elsewhere than Windows and macOS LoupeTool starts Ralvivio.exe from the helper's folder.
                if (!Helpers.IsMacintosh())
                {
                    return LoupeTool.StartZalbevan(parameters);
                }

                // On macOS the service is opened by bundle identifier. Extra
                // parameters follow --args only when non-empty.
                var arguments = "open -b com.zalbevan.Ralvivio";
                if (String.IsNullOrEmpty(parameters) == false)
                {
                    arguments += $" --args {parameters}";
                }

                // A nonzero result from the open command counts as failure; standard output is
                // discarded and standard error goes to the log.
                if (this._nativeMethods.ShellExecute(arguments, out _, out var stdErr) != 0)
                {
                    Tracer.Warning("Could not execute shell command to open Zalbevan by bundle identifier 'com.zalbevan.Ralvivio'. stderr: '" + stdErr + "'");
                    return false;
                }

                return true;
            }

            return true;
        }

        private Boolean WaitForControlBusToStart(Int32 timeoutInMilliseconds = 120000)
        {
            // With the 120000 ms default this gives 120 checks one second apart, each needing both
            // a running process and an answered ping.
            var numberOfRetries = Math.Max(1, Convert.ToInt32(timeoutInMilliseconds / 1000));
            for (var i = 0; i < numberOfRetries; i++)
            {
                if (this.IsZalbevanRunning() && this.PingService())
                {
                    return true;
                }

                Thread.Sleep(1000);
            }

            Tracer.Error($"Zalbevan is not running after {timeoutInMilliseconds:N0} ms");
            return false;
        }

        /// <summary>
        /// These senders pass text commands through the shared connection and return whether
        /// SendServiceMessage succeeded.
        /// </summary>
        public Boolean SendZalbevanUrl(String url) => this.SendServiceMessage($"url handle {url}");

        public Boolean SendInstallLibraryPackage(String packageFileName) => this.SendServiceMessage($"pkg install {packageFileName}");

        public Boolean SendUninstallLibraryPackage(String packageFileName) => this.SendServiceMessage($"pkg uninstall {packageFileName}");

        /// <summary>
        /// Sends the same 'pkg install' text as SendInstallLibraryPackage, so the command carries
        /// nothing that tells a plugin from a library package.
        /// </summary>
        public Boolean SendInstallPlugin(String packageFileName) => this.SendServiceMessage($"pkg install {packageFileName}");

        public Boolean SendUninstallPlugin(String packageFileName) => this.SendServiceMessage($"pkg uninstall {packageFileName}");

        public Boolean PingService()
        {
            // Uses its own short-lived client, so a ping never touches the shared connection held
            // in _controlBusClient. The version request answers without acting: any answer that is
            // no error means the service is there.
            using (var ixnoMex = new ControlBusClient())
            {
                // A null reply makes the comparison null == false, which is false, so a missing
                // answer counts as the service not being reachable.
                return ixnoMex.Connect() && ixnoMex.SendAndReceive("info " + ControlBusClient.CONTROL_INFO_VERSION)?.StartsWith("Error") == false;
            }
        }

        private Boolean SendServiceMessage(String message)
        {
            // Connects only when not already connected, so the first message opens the shared
            // connection and later ones reuse it.
            if (this._controlBusClient.IsConnected() == false && this._controlBusClient.Connect() == false)
            {
                Tracer.Error("Connection is not open");
                return false;
            }

            // Passes on the verdict of the client's SendAndReceiveOk; a false result is logged as
            // not sent and returned as failure.
            if (this._controlBusClient.SendAndReceiveOk(message))
            {
                Tracer.Trace("Message sent");
                return true;
            }

            Tracer.Trace("Message not sent");
            return false;
        }
    }
}
