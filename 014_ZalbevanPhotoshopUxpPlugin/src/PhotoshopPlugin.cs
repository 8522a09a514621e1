/*
 * Connects Photoshop to a UXP panel through a local communication service and exposes the panel's
 * commands and adjustments as plugin actions. Load wires shared state: one communication service
 * and one Camera Raw window are handed to the CommandsHandler, default actions come from an
 * embedded resource, and shortcut files in the settings directory are watched. Connect starts the
 * window, opens the service and writes its port into UXP plugin data folders; Disconnect reverses
 * this and deletes those files. Incoming messages either refresh layer-dependent pages, log a
 * UXP-side exception or register Photoshop actions, while the plugin mode follows whether the
 * Camera Raw window is open.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;

    using Newtonsoft.Json;

    public class PhotoshopPlugin : Plugin
    {
        private const String UxpPluginId = "YOUR_UXP_PLUGIN_ID";

        private const String UxpPortFileName = "socket_uxp.port";

        /// <summary>
        /// The Camera Raw window is shared with the CommandsHandler and the application object; its
        /// Opened and Closed events drive UpdateMode.
        /// </summary>
        private readonly CameraRawWindow _cameraRawWindow = new CameraRawWindow();

        /// <summary>
        /// The CommandsHandler gets this same instance, so commands it sends travel over the
        /// connection opened in Connect.
        /// </summary>
        private readonly CommunicationService _communicationService = new CommunicationService();

        private readonly PhotoShopDeviceControls _deviceControls = new PhotoShopDeviceControls();

        /// <summary>
        /// Null until Load runs. GetActionParameterValues guards against that with ?., but
        /// RunCommand and ApplyAdjustment do not.
        /// </summary>
        private CommandsHandler _commandsHandler;

        /// <summary>
        /// Created only if the settings directory exists during Load. Otherwise it stays null,
        /// shortcut files are never reread, and Unload relies on ?. to skip disposal.
        /// </summary>
        private FileSystemWatcher _fileWatcher;

        private PhotoshopApplication _photoshopApplication;

        /// <summary>
        /// Raised from OnActiveLayerChanged, with null when the application starts or a layer
        /// message has an empty payload.
        /// </summary>
        public event EventHandler<LayerInfo> ActiveLayerChanged;

        public PhotoshopPlugin()
        {
        }

        public override void Load()
        {
            base.Load();

            // The cast throws if the client application is not a PhotoshopApplication, and it must
            // run first because the CommandsHandler takes this field.
            this._photoshopApplication = (PhotoshopApplication)this.ClientApplication;
            this._commandsHandler = new CommandsHandler(this._communicationService, this._cameraRawWindow, this._photoshopApplication);
            // Default actions are registered before any connection, so the action list exists even
            // when Photoshop is not running; later action messages go through the same
            // UpdatePhotoshopActions path.
            this.ReadDefaultActions();
            this._cameraRawWindow.Setup(this.ClientApplication, this.NativeApi);
            this._photoshopApplication.CameraRawWindow = this._cameraRawWindow;

            var pluginDataDirectory = this._photoshopApplication.GetSettingsDirectory();

            if (Directory.Exists(pluginDataDirectory))
            {
                // Only Created and Deleted are subscribed, so editing an existing matching file or
                // renaming one does not trigger a reread.
                this._fileWatcher = new FileSystemWatcher(pluginDataDirectory, i.bh(52919));
                this._fileWatcher.Created += this.ShortcutFileCreated;
                this._fileWatcher.Deleted += this.ShortcutFileDeleted;
                this._fileWatcher.EnableRaisingEvents = true;
                // This is the initial read; the watcher handlers only cover files that appear or
                // disappear after this point.
                this._commandsHandler.ReadShortcuts();
            }

            // Both events recompute the mode from IsOpen, so the handler does not depend on which
            // event fired.
            this._cameraRawWindow.Opened += (s, e) => this.UpdateMode();
            this._cameraRawWindow.Closed += (s, e) => this.UpdateMode();
            this.ClientApplication.ApplicationStarted += this.OnApplicationStarted;
            this.ClientApplication.ApplicationStopped += this.OnApplicationStopped;
            this._communicationService.OnConnected += this.OnCommunicationServiceConnected;
            this._communicationService.OnDisconnected += this.OnCommunicationServiceDisconnected;
            this._communicationService.OnClientError += this.OnCommunicationServiceClientError;
            this._communicationService.OnMessageReceived += this.OnMessageReceived;
            // If the application is not running yet, the connection is made later by
            // OnApplicationStarted.
            if (this.ClientApplication.IsRunning())
            {
                this.Connect();
            }

            this.Info.Icon16x16 = EmbeddedResources.ReadImage(i.bh(52830));
            this.Info.Icon32x32 = EmbeddedResources.ReadImage(i.bh(49606));
            this.Info.Icon48x48 = EmbeddedResources.ReadImage(i.bh(49549));
            this.Info.Icon256x256 = EmbeddedResources.ReadImage(i.bh(52741));
            // Status is computed last, after any connection attempt above, so it reflects the
            // actual connection state.
            this.UpdatePluginStatus();
        }

        public override void Unload()
        {
            base.Unload();
            // The watcher is disposed before disconnecting, so no shortcut reread runs during
            // teardown.
            this._fileWatcher?.Dispose();
            this._fileWatcher = null;
            this.Disconnect();
        }

        /// <summary>
        /// Four action names get their own parameter lists. Every branch replaces null with an
        /// empty array, so callers never receive null.
        /// </summary>
        public override PluginActionParameter[] GetActionParameterValues(String actionName)
        {
            if (actionName == i.bh(49480))
            {
                // Before Load, the handler is null and an empty list is returned.
                return this._commandsHandler?.ShortcutCommandParameters ?? new PluginActionParameter[0];
            }

            if (actionName == i.bh(49519))
            {
                return this._commandsHandler?.ShortcutAdjustmentParameters ?? new PluginActionParameter[0];
            }

            if (actionName == i.bh(49497))
            {
                var actionParams = this._cameraRawWindow.GetCommandsParameters();

                if (actionParams == null)
                {
                    actionParams = new PluginActionParameter[0];
                }

                return actionParams;
            }

            if (actionName == i.bh(49523))
            {
                var actionParams = this._cameraRawWindow.GetAdjustmentsParameters();

                if (actionParams == null)
                {
                    actionParams = new PluginActionParameter[0];
                }

                return actionParams;
            }

            var @base = base.GetActionParameterValues(actionName);
            if (@base == null)
            {
                @base = new PluginActionParameter[0];
            }

            return @base;
        }

        public override void RunCommand(String commandName, String parameter)
        {
            try
            {
                // Activate is called before every command, and a failure here is logged and
                // rethrown like any other.
                this.ClientApplication.Activate();

                // These two command names ignore the supplied parameter. In one particular mode
                // they are forwarded as the parameter of a different command, and otherwise they
                // run with an empty parameter.
                if (commandName == i.bh(49466) || commandName == i.bh(49412))
                {
                    // This checks CurrentMode, while UpdateMode compares against CurrentSubMode.
                    if (this.CurrentMode.Name == i.bh(49433))
                    {
                        this._commandsHandler.RunCommand(i.bh(49428), commandName);
                    }
                    else
                    {
                        this._commandsHandler.RunCommand(commandName, String.Empty);
                    }
                }
                else
                {
                    this._commandsHandler.RunCommand(commandName, parameter);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(i.bh(49471) + ex.Message);
                // A bare throw rethrows with the original stack trace after logging.
                throw;
            }
        }

        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
            try
            {
                this.ClientApplication.Activate();
                this._commandsHandler.ApplyAdjustment(adjustmentName, parameter, diff);
            }
            catch (Exception ex)
            {
                Tracer.Error(i.bh(49361) + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The order is: start the window, open the service to get a port, publish the port, then
        /// set the mode and the language. Any exception is logged as fatal and rethrown, although
        /// WritePort swallows its own file errors.
        /// </summary>
        private void Connect()
        {
            try
            {
                Tracer.Trace(i.bh(49292));
                this._cameraRawWindow.Start();
                var port = this._communicationService.Connect();

                WritePort(port);
                this.UpdateMode();
                this.Localize();
            }
            catch (Exception ex)
            {
                Tracer.Fatal(i.bh(49322) + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The code is taken from the latest installed Photoshop version, with one substring
        /// replaced to form the engine's language code. A null or empty language leaves the
        /// localization untouched, and the language is set only when it differs.
        /// </summary>
        private void Localize()
        {
            var productLanguage = this._photoshopApplication.LatestInstalledVersion?.Language;
            if (String.IsNullOrEmpty(productLanguage))
            {
                return;
            }

            var validProductLanguageCode = productLanguage.Replace(i.bh(49228), i.bh(49218));
            if (((LocalizationEngine)this.Localization).CurrentLanguage != validProductLanguageCode)
            {
                ((LocalizationEngine)this.Localization).SetCurrentLanguage(validProductLanguageCode);
            }
        }

        /// <summary>
        /// Disconnect also localizes, because the language depends only on the installed version
        /// and not on the connection.
        /// </summary>
        private void Disconnect()
        {
            this._cameraRawWindow.Stop();
            this._communicationService.Disconnect();
            DeletePortFile();
            this.Localize();
        }

        /// <summary>
        /// Once connected, two fixed UXP commands are sent before the status is refreshed.
        /// </summary>
        private void OnCommunicationServiceConnected(Object sender, EventArgs e)
        {
            Tracer.Trace(i.bh(49216));
            this._communicationService.SendUxpCommand(i.bh(49238));
            this._communicationService.SendUxpCommand(i.bh(49252));
            this.UpdatePluginStatus();
        }

        private void OnCommunicationServiceClientError(Object sender, Exception e)
        {
            Tracer.Error(i.bh(49160) + e.Message);
            this.UpdatePluginStatus();
        }

        private void OnCommunicationServiceDisconnected(Object sender, EventArgs e)
        {
            Tracer.Warning(i.bh(49186));
            this.UpdatePluginStatus();
        }

        private void OnApplicationStarted(Object sender, EventArgs e)
        {
            // Passing null clears layer-dependent pages before reconnecting, so no layer info from
            // an earlier session remains.
            this.OnActiveLayerChanged(null);
            this.Connect();
            this.UpdatePluginStatus();
        }

        private void OnApplicationStopped(Object sender, EventArgs e)
        {
            this.Disconnect();
            this.UpdatePluginStatus();
        }

        /// <summary>
        /// Messages are dispatched by type. Two types carry layer info, one is explicitly ignored,
        /// and unknown types fall through silently.
        /// </summary>
        private void OnMessageReceived(Object sender, UxpMessage message)
        {
            Tracer.Trace(i.bh(50114) + message.Type + i.bh(50145) + message.Payload);
            var messageType = message.Type;
            if (messageType == i.bh(50048) || messageType == i.bh(50173))
            {
                // An empty payload maps to null. Malformed JSON makes DeserializeObject throw
                // inside this event handler.
                this.OnActiveLayerChanged(String.IsNullOrEmpty(message.Payload) ? null : JsonConvert.DeserializeObject<LayerInfo>(message.Payload));
            }
            else if (messageType == i.bh(50084))
            {
                OnUxpException(message.Payload);
            }
            else if (messageType == i.bh(50069))
            {
                // nothing to do for this message type
            }
            else if (messageType == i.bh(50098))
            {
                this.UpdatePhotoshopActions(message.Payload);
            }
        }

        /// <summary>
        /// The payload is a JSON object of string values. One entry holds the exception text and
        /// another holds a UxpCommand as nested JSON. A missing key throws KeyNotFoundException,
        /// while a null command only leaves its fields empty through ?..
        /// </summary>
        private static void OnUxpException(String exceptionPayload)
        {
            var data = JsonConvert.DeserializeObject<Dictionary<String, String>>(exceptionPayload);
            var exceptionText = data[i.bh(49985)];
            var uxpCommand = JsonConvert.DeserializeObject<UxpCommand>(data[i.bh(50009)]);

            var sb = new System.Text.StringBuilder(i.bh(50001));
            sb.Append(i.bh(50033) + exceptionText + i.bh(49935));
            sb.Append(i.bh(49922) + uxpCommand?.Name + i.bh(49935));
            // Null Args or IncrementValues produce an empty segment instead of throwing in
            // String.Join.
            sb.Append(i.bh(49944) + (uxpCommand?.Args == null ? String.Empty : String.Join(i.bh(49939), uxpCommand.Args)) + i.bh(49935));
            sb.Append(i.bh(49942) + (uxpCommand?.IncrementValues == null ? String.Empty : String.Join(i.bh(49979), uxpCommand.IncrementValues)) + i.bh(49982));
            Tracer.Error(sb.ToString());
        }

        private void OnActiveLayerChanged(LayerInfo layerInfo)
        {
            // A page that does not exist yet is skipped through ?..
            this.GetDynamicPage<LayerDynamicCommands>()?.UpdateActions(layerInfo);
            this.GetDynamicPage<LayerDynamicAdjustments>()?.UpdateActions(layerInfo);
            this.ActiveLayerChanged?.Invoke(this, layerInfo);
        }

        /// <summary>
        /// Both watcher handlers reread the whole shortcut set rather than the single file.
        /// FileSystemWatcher raises them on a thread-pool thread.
        /// </summary>
        private void ShortcutFileCreated(Object sender, FileSystemEventArgs e)
        {
            this._commandsHandler.ReadShortcuts();
        }

        private void ShortcutFileDeleted(Object sender, FileSystemEventArgs e)
        {
            this._commandsHandler.ReadShortcuts();
        }

        /// <summary>
        /// Empty resource text logs an error and adds no actions. A null result would reach
        /// UpdatePhotoshopActions, where the Split failure is caught and logged.
        /// </summary>
        private void ReadDefaultActions()
        {
            var defaultActionsString = EmbeddedResources.ReadTextFile(i.bh(49980));
            if (defaultActionsString != String.Empty)
            {
                this.UpdatePhotoshopActions(defaultActionsString);
            }
            else
            {
                Tracer.Error(i.bh(49892));
            }
        }

        /// <summary>
        /// OnModeChanged runs only when the name differs from the current sub-mode. While
        /// CurrentSubMode is null the comparison always differs, so the first call always switches.
        /// </summary>
        private void UpdateMode()
        {
            String newModeName;
            if (this._cameraRawWindow.IsOpen())
            {
                newModeName = i.bh(49836);
            }
            else
            {
                newModeName = i.bh(49835);
            }

            if (newModeName != this.CurrentSubMode?.Name)
            {
                this.OnModeChanged(this.GetMode(newModeName), null);
            }
        }

        /// <summary>
        /// Each parsed action becomes a button layout item with no device controls, and the items
        /// are added only to the first mode. Errors are logged and not rethrown, so a bad message
        /// cannot escape OnMessageReceived.
        /// </summary>
        private void UpdatePhotoshopActions(String actionsString)
        {
            try
            {
                Tracer.Trace(i.bh(49851) + actionsString);
                var actions = this.ParseActionsString(actionsString);
                var layoutItems = new List<PluginModeLayoutItem>();
                foreach (var action in actions)
                {
                    layoutItems.Add(new PluginModeLayoutItem(action.Name, String.Empty, new DeviceControl[0], this._deviceControls.deviceControlsButtons));
                }

                this.AddActions(actions, false);
                if (this.Modes.Length > 0)
                {
                    this.Modes[0].AddLayoutItems(DeviceControlType.ButtonSystem, layoutItems);
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, i.bh(49732) + e.Message);
            }
        }

        private void RequestPhotoshopLanguageCode()
        {
            this._communicationService.SendUxpCommand(i.bh(49785));
        }

        /// <summary>
        /// The input splits into lines on one separator character, and each line splits on a second
        /// one. A line must yield exactly two parts: an action name and a localization key for the
        /// display name. For example, a two-field line becomes one action, while a one-field or
        /// three-field line logs a warning and is skipped. An empty string or a trailing line
        /// separator yields an empty line that is warned about.
        /// </summary>
        private List<PluginAction> ParseActionsString(String actionsString)
        {
            var commandLines = actionsString.Split(new[] { (Char)l.bl(375) });
            var actions = new List<PluginAction>();
            foreach (var commandLine in commandLines)
            {
                var parts = commandLine.Split(new[] { (Char)l.bl(396) });
                if (parts.Length == 2)
                {
                    var actionName = parts[0];
                    var displayNameKey = parts[1];
                    // One specific action name gets its own group, and every other action shares a
                    // default group.
                    var groupNameKey = actionName == i.bh(49696) ? i.bh(50630) : i.bh(49712);
                    // The action's name is a fixed prefix plus the whole line, so both fields
                    // travel with the command.
                    actions.Add(
                        new PluginAction(
                            true,
                            i.bh(50667) + commandLine,
                            ((LocalizationEngine)this.Localization).GetString(displayNameKey),
                            String.Empty,
                            ((LocalizationEngine)this.Localization).GetString(groupNameKey)));
                }
                else
                {
                    Tracer.Warning(i.bh(49664) + commandLine);
                }
            }

            return actions;
        }

        /// <summary>
        /// Error is reported only while the application runs without a connection. A stopped
        /// application counts as Normal even though it is disconnected.
        /// </summary>
        private void UpdatePluginStatus()
        {
            if (this.ClientApplication.IsRunning() && !this._communicationService.Connected)
            {
                this.OnPluginStatusChanged(PluginStatus.Error, ((LocalizationEngine)this.Localization).GetString(i.bh(50659)), i.bh(50584));
            }
            else
            {
                this.OnPluginStatusChanged(PluginStatus.Normal, null, null);
            }
        }

        /// <summary>
        /// The port is written as an invariant-culture decimal string, so port 52000 becomes
        /// "52000". The try wraps the whole loop, so the first failing path stops the remaining
        /// writes.
        /// </summary>
        private static void WritePort(Int32 port)
        {
            try
            {
                foreach (var filePath in GetPortFilePaths())
                {
                    Tracer.Trace(i.bh(50506) + filePath + i.bh(50533));
                    File.WriteAllText(filePath, port.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, i.bh(50555));
            }
        }

        /// <summary>
        /// As in WritePort, the first exception ends the loop. File.Delete does not throw for a
        /// missing file.
        /// </summary>
        private static void DeletePortFile()
        {
            try
            {
                foreach (var filePath in GetPortFilePaths())
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, i.bh(50437));
            }
        }

        /// <summary>
        /// The base folder is under LocalApplicationData on Windows and under Personal elsewhere.
        /// For each of two extension folders that exist, every version subdirectory combines with
        /// three type folders, so one extension with two versions gives 2×3=6 paths. If neither
        /// extension folder exists, the list is empty and WritePort writes nothing.
        /// </summary>
        private static List<String> GetPortFilePaths()
        {
            var pluginDataLocation = new List<String>();
            String uxpPluginDataPath = null;
            if (Helpers.IsWindows())
            {
                uxpPluginDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), i.bh(50465), i.bh(50491), i.bh(50495));
            }
            else
            {
                uxpPluginDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), i.bh(50382), i.bh(50374), i.bh(50465), i.bh(50491), i.bh(50495));
            }

            var internalExtensionGuids = new[] { i.bh(50410), i.bh(50415) };
            foreach (var guidExtensionID in internalExtensionGuids)
            {
                var internalExtensionDataPath = Path.Combine(uxpPluginDataPath, guidExtensionID);
                if (Directory.Exists(internalExtensionDataPath))
                {
                    var pluginVersionDirectories = new DirectoryInfo(internalExtensionDataPath).GetDirectories();
                    for (var index = 0; index < pluginVersionDirectories.Length; index++)
                    {
                        var versionDirectory = pluginVersionDirectories[index];
                        String[] types = { i.bh(50404), i.bh(50429), i.bh(50314) };
                        foreach (var tempFileType in types)
                        {
                            var pluginTempDataPath = Path.Combine(versionDirectory.FullName, tempFileType, i.bh(50304), i.bh(50329));
                            // Calling this creates the target directories, even when the caller is
                            // only deleting files.
                            IoHelpers.EnsureDirectoryExists(pluginTempDataPath);
                            pluginDataLocation.Add(Path.Combine(pluginTempDataPath, i.bh(50324)));
                        }
                    }
                }
            }

            return pluginDataLocation;
        }

        /// <summary>
        /// Install always returns true. A missing application logs a warning, and extraction or
        /// launch failures are logged only at trace level.
        /// </summary>
        public override Boolean Install()
        {
            if (!base.IsApplicationInstalled())
            {
                Tracer.Warning(i.bh(50340));
                return true;
            }

            try
            {
                var filePath = this.GetCcxPluginFilePath();

                EmbeddedResources.ExtractFile(i.bh(50268), filePath);
                // The package is started right after extraction, so installation depends on
                // whatever handles that file.
                Process.Start(filePath);
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, i.bh(50203));
            }

            return true;
        }

        /// <summary>
        /// Returns true whether or not the extracted package existed.
        /// </summary>
        public override Boolean Uninstall()
        {
            IoHelpers.DeleteFile(this.GetCcxPluginFilePath());
            return true;
        }

        /// <summary>
        /// This ensures the directory exists on every call, so Uninstall may create an empty folder
        /// just to compute the path.
        /// </summary>
        private String GetCcxPluginFilePath()
        {
            var folderPath = this.GetPluginDataDirectory();
            IoHelpers.EnsureDirectoryExists(folderPath);
            return Path.Combine(folderPath, i.bh(50221));
        }
    }
}
