/*
 * Runs a WebSocket control endpoint at /service/control that takes one-line text commands and
 * answers each with a text reply. Start brings the server up and then records its port in the file
 * named by ControlBusClient.GetPortFileName, and Stop deletes that file before shutting the server
 * down. Incoming messages and events both pass through ProcessMessage into ProcessOneMessage,
 * which splits off the first word and hands the rest to a per-command handler. Each handler splits
 * its own remainder the same way. Handlers act on the shared EvteFen instance and reply with "OK",
 * "Error: ..." or a descriptive text.
 */
using System;
using System.Linq;
using Zalbevan.ServiceWebSocket;

namespace EvteFen
{
    using EvteFen = Zalbevan.EvteFen;

    class ControlBusServer : ServiceWebSocketServer
    {
        /// <summary>
        /// Reply for commands that succeed without other output; IsOk compares results against it,
        /// so CallBooleanMethod must return exactly this on success.
        /// </summary>
        private const String SuccessMessage = "OK";

        /// <summary>
        /// Passes UTF8 as the text encoding to the base server, along with the native API and the
        /// EvteFen instance.
        /// </summary>
        public ControlBusServer(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen, System.Text.Encoding.UTF8)
        {
        }

        public override Boolean Start()
        {
            Tracer.Trace("EvteFen: ControlBusServer.Start");
            try
            {
                // Returns false without writing the port file if the server cannot start, so the
                // file only appears once StartServer has succeeded.
                if (!this.StartServer("/service/control", "EvteFen ControlBus Server", "EvteFen ControlBus Server event"))
                {
                    Tracer.Error("EvteFen: ControlBusServer failed to start");
                    return false;
                }
                // Port is read after StartServer, so the file holds the port the server is
                // actually listening on.
                IoHelpers.WriteTextFile(ControlBusClient.GetPortFileName(), Port.ToString());
              
                Tracer.Trace($"EvteFen: ControlBusServer started on port {Port}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, from startup or from writing the port file, is logged and turned
                // into a false result rather than propagated.
                Tracer.Error($"EvteFen:: ControlBusServer: failed to start on port {Port}", ex);
                return false;
            }
        }

        public override void Stop()
        {
            try
            {
                // The port file is removed first and the server stopped second; any exception is
                // logged as a warning and not rethrown.
                IoHelpers.DeleteFile(ControlBusClient.GetPortFileName());
                this.StopServer();
                Tracer.Trace("EvteFen: ControlBusServer stopped");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "EvteFen: ControlBusServer.Stop");
            }
        }

        protected override void ProcessEvent(String message) {
            // Events go through the same handling as requests, but the reply string is dropped.
            this.ProcessMessage(message);
        }

        protected override String ProcessMessage(String request)
        {
            Tracer.Trace("ControlBusServer: OnMessage " + request);
            var result = this.ProcessOneMessage(request);
            Tracer.Trace("ControlBusServer: OnMessage result = " + result);
            return result;
        }

        // Dispatches a request by its first word to the handler of that command, with the rest of the request
        private String ProcessOneMessage(String request)
        {
            // The trimmed request is split into the command word and the remainder, so "plugin
            // load a.json" gives command "plugin" and parameters "load a.json" when SplitByFirst
            // splits at the first space.
            var (command, parameters) = this.SplitByFirstSpace(request.Trim());
            // Command words match case-insensitively; the sub-command handlers do the same through
            // their own ToLower calls.
            switch (command.ToLower())
            {
                case "help":
                    return this.OnHelpCommand(parameters);
                case "config":
                    return this.OnConfigCommand(parameters);
                case "info":
                    return this.OnInfoCommand(parameters);
                case "installplugin":
                    return this.OnInstallPluginCommand(parameters);
                case "plugin":
                    return this.OnPluginCommand(parameters);
                case "pkg":
                    return this.OnPackageCommand(parameters);
                case "url":
                    return this.OnUrlCommand(parameters);
                case "exec":
                    return this.OnExecCommand(parameters);
                default:
                    // The full untrimmed request goes into the error, so "bogus x" yields "Error:
                    // Unknown command bogus x.".
                    return this.OnUnknownCommand(request);
            }
        }

        // Handles help command request
        // request = "help"
        private String OnHelpCommand(String a)
        {
            // The listing is built from the ControlBusClient constants, so the sub-command names
            // shown follow those constants.
            return "The following commands are available: " +
                Environment.NewLine + "  help - list available commands" +
                Environment.NewLine + "  config " + ControlBusClient.CONTROL_COMMAND_OPEN + "|" + ControlBusClient.CONTROL_COMMAND_CLOSE + "|" + ControlBusClient.CONTROL_COMMAND_REFRESH + 
                         " - open/close/refresh configuration window" +
                Environment.NewLine + "  info " + ControlBusClient.CONTROL_INFO_VERSION + "|" +  ControlBusClient.CONTROL_INFO_OPERATING_SYSTEM + "|" + ControlBusClient.CONTROL_INFO_VALIDATION + " - information commands" +
                Environment.NewLine + "  installplugin <url> - installs a plugin from the given URL" +
                Environment.NewLine + "  plugin " + ControlBusClient.CONTROL_PLUGIN_LIST + "|" + ControlBusClient.CONTROL_PLUGIN_UNLOAD + "|" + ControlBusClient.CONTROL_PLUGIN_PLUGIN_INSTALLATION_EVENT + "|" +ControlBusClient.CONTROL_PLUGIN_LOAD_PLUGIN + "|" + ControlBusClient.CONTROL_PLUGIN_INSTALL_FROM_MARKETPLACE + " - plugin commands" +
                 Environment.NewLine + "  pkg " + ControlBusClient.CONTROL_PACKAGE_INSTALL + "|"+ ControlBusClient.CONTROL_PACKAGE_INSTALL_SHOW_RESULT + "|" + ControlBusClient.CONTROL_PACKAGE_UNINSTALL + " - install/uninstall package commands" +
                Environment.NewLine + "  url <url> - handle URI scheme protocol call";
        }

        // Handles config command request
        // Config commands:
        //    "config open" - opens the configuration window
        //    "config close" - closes the configuration window
        //    "config refresh" - returns the configuration web service ports
        private String OnConfigCommand(String request)
        {
            // Only the first word of the parameters is used; anything after it is ignored.
            String command = this.SplitByFirstSpace(request).First.ToLower();
            switch (command)
            {
                case "open":
                    this.EvteFen.ConfigurationWindow.Open();
                    return SuccessMessage;
                case "close":
                    this.EvteFen.ConfigurationWindow.Close();
                    return SuccessMessage;
                case "refresh":
                    // Reports the REST and WebSocket ports held by EvteFen without touching the
                    // window.
                    return String.Format("Zalbevan Configuration web service:\nREST: {0}, WebSocket: {1}", this.EvteFen.RestApiPort, this.EvteFen.WebSocketPort);
                default:
                    // Here request is only the text after "config", so "config foo" yields "Error:
                    // Unknown command foo.".
                    return this.OnUnknownCommand(request);
            }
        }
        // Handles execute action command request
        // Exec command:
        //    "exec <actionName> - executes a Zalbevan action"
        //        actionName - the full action name, e.g. Zalbevan.Plugins.BrightnessSDKSample.SetBrightnessAction;brightness=70
        private String OnExecCommand(String request)
        {
            // The first part is the action string and the second an optional integer parameter.
            var (text, str) = this.SplitByFirstSpace(request);
            // Missing or non-numeric values become 0, so "exec X;brightness=70 5" sends parameter
            // 5, while "exec X abc" sends 0.
            var param = !String.IsNullOrEmpty(str) && Int32.TryParse(str, out var value) ? value : 0;
            var action = new ActionString(text);
            // ActionString parses the text, and the action is sent only when the parse is valid.
            if (!action.IsValid)
            {
                return "Invalid action format";
            }
            this.EvteFen.SendAction(action.PluginName, action.ActionName, action.ActionParameter, param);
            return "Action sent";
        }


        // Handles info command request
        // Info commands:
        //    "info version" - retrurns service version
        //    "info validation" - return simple license validation information
        private String OnInfoCommand(String request)
        {
            String command = this.SplitByFirstSpace(request).First.ToLower();
            switch (command)
            {
                case "version":
                    return string.Format("Ralvivio Service version {0} ({1})", Helpers.ZalbevanSoftwareVersion, Helpers.ZalbevanSoftwareType);

                case "operatingsystem":
                    return Environment.OSVersion.ToString();

                case "validation":
                    // Builds four newline-separated lines; the LIB flag checks BETA before ALPHA,
                    // so a beta build reports BETA even with test add-ins enabled.
                    return $"LIB {(Helpers.IsBetaVersion ? "BETA" : Helpers.IsTestAddinsEnabled ? "ALPHA" : "RELEASE")}\n" +
                        $"LICENSE {(this.EvteFen.IsValidated2() ? "Ok" : "Invalid")}\n" +
                        "VALIDATION_DATE " + (this.EvteFen.Validator1 != null ? this.EvteFen.Validator1 : "") + "\n" +
                        "VALIDATION_UPDATED " + (this.EvteFen.Validator2 != null ? this.EvteFen.Validator2.Value.ToString("yyyyMMddHmmsszzz") : "");
                default:
                    return this.OnUnknownCommand(request);
            }
        }


        // Handles install plugin command request
        // Installplugin commands:
        //    "installplugin installevent <id>" - sends the installation started event
        //    "installplugin setclosetype" - stops the application without closing the configuration window
        //    "installplugin reporterror <message>" - reports an installation error
        private String OnInstallPluginCommand(String request)
        {
            var (command, parameters) = this.SplitByFirstSpace(request);
            switch (command.ToLower())
            {
                case "installevent":
                    // A non-integer id skips the call entirely and yields "Error:
                    // SendInstallationStartedEvent".
                    return this.CallBooleanMethod("SendInstallationStartedEvent", () => Int32.TryParse(parameters, out var packageInfo) ? this.EvteFen.PluginManager.PluginInstaller.SendInstallationStartedEvent(packageInfo) : false);
                case "setclosetype":
                    // The flag is set first, and only then is the stop requested through the
                    // native GUI.
                    this.EvteFen.ConfigurationWindow.CloseOnStop = false;
                    NativeApi.GetNativeGui().StopZalbevan();
                    return SuccessMessage;
                case "reporterror":
                    // The whole remainder becomes the error text, reported with the Unknown error
                    // code.
                    this.EvteFen.PluginManager.PluginInstaller.ReportError(ZalbevanErrorCodes.Unknown, parameters, null);
                    return SuccessMessage;
                default:
                    return this.OnUnknownCommand(request);
            }
        }

        // Handles plugin command request
        // Plugin commands:
        //    "plugin list - lists plugins loaded through this command"
        //    "plugin load <manifestfilepath"> - loads the plugin(s) defined in the given manifest file
        //    "plugin unload <pluginName>" - unloads a plugin
        private String OnPluginCommand(String request)
        {
            var (command, parameters) = this.SplitByFirstSpace(request);
            switch (command.ToLower())
            {
                case "list":
                    // Counts and lists only remote plugins, not every loaded plugin.
                    var count = this.EvteFen.PluginManager.RemotePluginsCount;
                    var text = String.Format("There are {0} remote plugin(s) loaded", count);
                    if (count > 0)
                    {
                        // Each entry reads as the quoted name followed by the quoted directory
                        // path, and entries are joined by a comma and a space.
                        text += "" + String.Join(", ", from p in this.EvteFen.PluginManager.RemotePlugins
                                                       select "\"" + p.Name + "\" in \"" + p.DirectoryPath + "\"");
                    }
                    return text;

                case "load":
                    // The whole remainder serves as both the load argument and the lookup key, and
                    // success needs both the load and the lookup to succeed.
                    if (this.EvteFen.PluginManager.LoadRemotePlugin(parameters) && this.EvteFen.PluginManager.TryGetRemotePlugin(parameters, out var plugin))
                    {
                        return "Loaded plugin " + plugin.Name;
                    }
                    return "Failed to load remote plugin";

                case "unload":
                    // A false result from the unload is reported as the plugin not being found.
                    if (this.EvteFen.PluginManager.UnloadRemotePlugin(parameters)) {
                        return "Remote plugin is unloaded";
                    } else {
                        return "Plugin is not found";
                    }
                // Both installevent and install forward the remainder to
                // RequestPluginInstallationFromMarketplace and report the result through
                // CallBooleanMethod.
                case "installevent":
                    return this.CallBooleanMethod("RequestPluginInstallationFromMarketplace", () => this.EvteFen.PluginManager.PluginInstaller.RequestPluginInstallationFromMarketplace(parameters));
                case "install":
                    return this.CallBooleanMethod("RequestPluginInstallationFromMarketplace", () => this.EvteFen.PluginManager.PluginInstaller.RequestPluginInstallationFromMarketplace(parameters));
                default:
                    return this.OnUnknownCommand(request);
            }
        }

        // Package commands
        //   "pkg install <url>"
        //   "pkg uninstall <packageFile>"
        private String OnPackageCommand(String request)
        {
            var (command, parameters) = this.SplitByFirstSpace(request);
            // The configuration window is opened before the sub-command is checked, so even an
            // unknown pkg sub-command opens it.
            this.EvteFen.ConfigurationWindow.Open();
            // Only install fills metadata, so uninstall passes null to the result message.
            var metadata = (LibraryPackageMetadata)null;
            var result = "";
            switch (command.ToLower())
            {
                case "install":
                    result = this.CallBooleanMethod("InstallPackage", () => this.EvteFen.LibraryPackageManager.InstallFile(parameters, out metadata));
                    break;
                case "uninstall":
                    result = this.CallBooleanMethod("UninstallPackage", this.EvteFen.LibraryPackageManager.UninstallFile, parameters);
                    break;
                default:
                    // Unknown sub-commands return here and skip the result message.
                    return this.OnUnknownCommand(request);
            }

            // The result message is told the operation succeeded when the result equals
            // SuccessMessage, ignoring case.
            this.EvteFen.LibraryPackageManager.ShowInstallResultMessage(this.IsOk(result), metadata);
            return result;
        }

        // URL commands
        //   "url handle <url>"
        private String OnUrlCommand(String request)
        {
            var (command, parameters) = this.SplitByFirstSpace(request);
            switch (command.ToLower())
            {
                case "handle":
                    // The boolean from ExecuteUrl becomes either OK or "Error: HandleUrl".
                    return this.CallBooleanMethod("HandleUrl", this.EvteFen.UrlProtocolHandler.ExecuteUrl, parameters);
                default:
                    return this.OnUnknownCommand(request);
            }
        }


        /// <summary>
        /// Returns empty strings for missing parts: an empty split gives ("", "") and a single word
        /// gives (word, "").
        /// </summary>
        private (String First, String Second) SplitByFirstSpace(String text)
        {
            var commandAndParams = text.SplitByFirst(' ');

            var command = commandAndParams.Length == 0 ? "" : commandAndParams[0];
            return (command, commandAndParams.Length > 1 ? commandAndParams[1] : "");
        }

        private String OnError(String message)
        {
            return "Error: " + message;
        }

        private String OnUnknownCommand(String request)
        {
            return this.OnError("Unknown command " + request + ".");
        }

        private Boolean IsOk(String resultMessage)
        {
            // Compares with SuccessMessage through EqualsNoCase, so any handler reply other than
            // OK counts as a failure.
            return resultMessage.EqualsNoCase(SuccessMessage);
        }

        /// <summary>
        /// errorMessage names the failed operation, giving "Error: &lt;name&gt;". Exceptions from
        /// func are not caught here and pass to the caller.
        /// </summary>
        private String CallBooleanMethod(String errorMessage, Func<Boolean> func) 
        {
            if (!func())
            {
                return this.OnError(errorMessage);
            }
            return SuccessMessage;
        }

        private String CallBooleanMethod<T1>(String errorMessage, Func<T1, Boolean> func, T1 param1)
        {
            // Binds the argument into a closure, so the parameterless overload does the mapping to
            // OK or an error.
            return this.CallBooleanMethod(errorMessage, () => func(param1));
        }
    }
}
