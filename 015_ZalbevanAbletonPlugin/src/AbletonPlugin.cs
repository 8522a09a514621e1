/*
 * Connects a host plugin framework to Ableton Live. The constructor registers services in a DryIoc
 * container, and Load resolves them and wires the event handlers, so Load must run before any
 * handler touches the resolved fields. Events from the listener carry JSON or text in their first
 * argument; they are turned into typed events and cached selection properties. Host commands and
 * adjustments either become keyboard shortcuts sent to the application or go to the command
 * manager with parameters split on ';'. Connection changes update the plugin status, and a drop
 * also triggers a reconnect and clears every selection to null or empty. Install extracts an
 * embedded zip into each Ableton plugin directory, and uninstall deletes those directories.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;

    using DryIoc;

    // This class contains the plugin-level logic for the Ableton Plugin.

    public class AbletonPlugin : Plugin
    {
        private const String mainMode = "Main";

        /// <summary>
        /// Resolved from the container in Load and null until then, so no handler or command path
        /// can work before Load.
        /// </summary>
        private IAbletonEventListener _eventListener;
        private IConnectionManager _connectionManager;
        private IAbletonViewControl _abletonViewControl;
        private IAbletonCommandSender _commandSender;

        /// <summary>
        /// Only the ToggleTimeSelectionZoom command changes this, and it starts false, so the first
        /// toggle after load sends the zoom-in shortcut.
        /// </summary>
        private Boolean _zoomedToArrangementTimeSelection;

        // IPC
        private event EventHandler<String> WorkspaceChanged;

        /// <summary>
        /// Created in the constructor; singletons registered here live as long as this container,
        /// which Dispose tears down.
        /// </summary>
        public Container Container { get; private set; }
        /// <summary>
        /// Holds the track from the last CurrentAbletonTrackChanged event, and is reset to null
        /// when the connection drops.
        /// </summary>
        public AbletonTrack SelectedTrack { get; private set; }
        public AbletonDevice SelectedDevice { get; private set; }
        public event EventHandler<AbletonTrack> SelectedTrackChanged;
        public event EventHandler<AbletonDevice> DeviceChanged;
        public event EventHandler<ClipInfo[]> SessionViewSelectedClipsChanged;
        public event EventHandler<String> SelectedSceneChanged;
        public event EventHandler<AbletonClip> SelectedClipChanged;

        private ICommandManager _commandManager;
        /// <summary>
        /// Mirrors the last SelectedClipChanged argument through OnSelectedClipChanged, and
        /// Focus_On_Clip_Properties_Play reads it; null means no clip is selected or the connection
        /// dropped.
        /// </summary>
        private AbletonClip _selectedClip;

        private const String PythonPlugin11_zip = "PythonPlugin11.zip";

        /// <summary>
        /// Registration runs at construction so that Container exists before Load resolves from it.
        /// </summary>
        public AbletonPlugin() => this.RegisterDependencies();

        // This method is called when the plugin is loaded.
        public override void Load()
        {
            base.Load();

            // Must come before the subscriptions below, which dereference the resolved services.
            this.ResolveDependencies();

            // Couple the EventListener with our plugin
            this._eventListener.EventReceived += this.EventReceivedCallback;

            // Subscribing to its own event keeps _selectedClip in step with every clip change,
            // including the null raised on disconnect.
            this.SelectedClipChanged += this.OnSelectedClipChanged;

            this._connectionManager.ConnectionChanged += this.ConnectionChangedHandler;

            // In case the application was started before our plugin
            if (this.ClientApplication.IsRunning())
            {
                // Covers the case where Live is already running; otherwise the ApplicationStarted
                // handler connects later.
                if (!this._connectionManager.Connected)
                {
                    this._connectionManager.Connect();
                }
            }

            // Handle the application start
            this.ClientApplication.ApplicationStarted += (Object sender, ClientApplicationChangedEventArgs args) =>
            {
                if (!this._connectionManager.Connected)
                {
                    this._connectionManager.Connect();
                }

                // Status depends on both IsRunning and Connected, so it is refreshed after each
                // start and stop.
                this.UpdatePluginStatus();
            };

            // Handle the application stop
            this.ClientApplication.ApplicationStopped += (Object sender, ClientApplicationChangedEventArgs args) =>
            {
                this._connectionManager.Disconnect();
                this.UpdatePluginStatus();
            };

            this.Info.Icon16x16 = EmbeddedResources.ReadImage("Zalbevan.AbletonPlugin.Resources.Dist.icon_16.png");
            this.Info.Icon32x32 = EmbeddedResources.ReadImage("Zalbevan.AbletonPlugin.Resources.Dist.icon_32.png");
            this.Info.Icon48x48 = EmbeddedResources.ReadImage("Zalbevan.AbletonPlugin.Resources.Dist.icon_48.png");
            this.Info.Icon256x256 = EmbeddedResources.ReadImage("Zalbevan.AbletonPlugin.Resources.Dist.icon_256.png");
            // The first status is computed only after all handlers are wired.
            this.UpdatePluginStatus();
        }

        private void OnSelectedClipChanged(Object sender, AbletonClip clip) => this._selectedClip = clip;

        // This method is called when the plugin is unloaded.
        public override void Unload()
        {
            // Mirrors the subscriptions in Load before Dispose disconnects and disposes the
            // container.
            this._eventListener.EventReceived -= this.EventReceivedCallback;
            this._connectionManager.ConnectionChanged -= this.ConnectionChangedHandler;
            this.SelectedClipChanged -= this.OnSelectedClipChanged;

            this.Dispose();

            base.Unload();
        }

        // This method is called when a command button is clicked
        public override void RunCommand(String commandName, String parameter)
        {
            // While disconnected, every command is dropped, including the ones that only send
            // keyboard shortcuts.
            if (!this._connectionManager.Connected) { return; }

            switch (commandName)
            {
                // Special cases
                case "CreateAudioTrackWithMultichannelInput":
                    // Returns straight away, so the generic forwarding at the end doesn't run for
                    // this command as well.
                    this._commandManager.RunCommand(commandName, parameter?.Split(';'));
                    return;
                case "UnfoldDevice_OnClip_Up":
                case "UnfoldDevice_OnClip_Down":
                    // Outside Session view, break leads to the command manager. In Session view,
                    // the parameter "Up" sends Ctrl+Left and any other value sends Ctrl+Right, and
                    // the command manager is skipped.
                    if (this._abletonViewControl.FocusedView != AbletonView.Session)
                    {
                        break;
                    }
                    var key = new KeyboardKey(parameter == "Up" ? VirtualKeyCode.LEFT : VirtualKeyCode.RIGHT, ModifierKey.Ctrl);
                    this.ClientApplication.SendKeyboardShortcut(key);
                    return;
                case "ToggleTimeSelectionZoom":
                    //VirtualKeyCode.G - zoom in on time selection/vertical selection - https://help.ableton.com/hc/en-us/articles/209071169-Zoom-Preferences-and-Shortcuts
                    //VirtualKeyCode.OEM_102 - zoom out - https://stackoverflow.com/q/8074718
                    this.ClientApplication.SendKeyboardShortcut(new KeyboardKey(this._zoomedToArrangementTimeSelection ? VirtualKeyCode.OEM_102 : VirtualKeyCode.G, ModifierKey.Ctrl));
                    // The flag flips after each send: the first press sends Ctrl+G and sets it
                    // true, and the second sends Ctrl+OEM_102 and sets it false.
                    this._zoomedToArrangementTimeSelection = !this._zoomedToArrangementTimeSelection;
                    return;
                case "Focus_On_Clip_Properties_Play":
                    if (this._abletonViewControl.FocusedView != AbletonView.Session) { break; }

                    // With no selected clip, Ctrl+2 is sent and processing ends; with a clip
                    // selected, the break leads to the forwarding below.
                    switch (this._selectedClip)
                    {
                        case null:
                            this.ClientApplication.SendKeyboardShortcut(new KeyboardKey(VirtualKeyCode.D2, ModifierKey.Ctrl));
                            return;
                        default:
                            break;
                    }
                    break;
                case "Internal_SendMessage":
                    // Internal commands - not sent to Python
                    this.WorkspaceChanged?.Invoke(this, parameter);
                    return;
                default:
                    // Default case
                    // Handle generic key presses, send to Ableton Live if applicable: the key
                    // commands are named "AbletonLive.*", every other command goes to the command
                    // manager below.
                    if (!commandName.StartsWith("AbletonLive."))
                    {
                        break;
                    }

                    // The parameter must exactly name a VirtualKeyCode member; Enum.Parse throws
                    // on null or on an unknown name.
                    var virtualKey = (VirtualKeyCode)Enum.Parse(typeof(VirtualKeyCode), parameter);

                    // On Windows the key is sent without modifiers, and elsewhere Alt is added.
                    // For example, an "AbletonLive.Shift." command off Windows sends Alt|Shift
                    // plus the key.
                    var modifierKeys = Helpers.IsWindows() ? ModifierKey.None : ModifierKey.Alt;
                    if (commandName.StartsWith("AbletonLive.Shift."))
                    {
                        modifierKeys |= ModifierKey.Shift;
                    }

                    this.ClientApplication.SendKeyboardShortcut(new KeyboardKey(virtualKey, modifierKeys));
                    return;
            }

            // In addition to any special-case processing, ALSO send the command to our modules framework
            this._commandManager.RunCommand(commandName, parameter?.Split(';'));
        }

        // This method is called when an adjustment is called e.g. mouse wheel scrolling
        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
            // The same connection gate as RunCommand; diff is passed through unchanged with the
            // split parameter.
            if (!this._connectionManager.Connected) { return; }

            this._commandManager.ApplyAdjustment(adjustmentName, parameter?.Split(';'), diff);
        }

        // Returns the supported actionparameters
        public override PluginActionParameter[] GetActionParameterValues(String actionName)
        {
            // Maps action names to static parameter tables; unknown names fall back to the base
            // class.
            switch (actionName)
            {
                case "when_track_selected":
                    return TrackParameters.Encoders;
                case "when_playing":
                    return TrackParameters.Buttons;
                case "when_master_track_selected":
                    return MasterTrackParameters.Encoders;
                case "song_states":
                    return SongParameters.Buttons;
                case "RecordQuantizationSelection":
                    return RecordQuantizationOptions.RecordQuantizationParameters;
                default:
                    return base.GetActionParameterValues(actionName);
            }
        }

        // Called by our modules
        public void SendAbletonCommand(AbletonCommand command) => this._commandSender.Send(command);

        #region private functions

        // Handle change of connection status
        private void ConnectionChangedHandler(Object sender, Boolean connected)
        {
            // Status is refreshed on both transitions, before any reconnect attempt.
            this.UpdatePluginStatus();

            if (connected)
            {
                return;
            }

            // A dropped connection is retried at once while Live runs; the clearing below still
            // happens either way.
            if (this.ClientApplication.IsRunning())
            {
                this._connectionManager.Connect();
            }

            // Subscribers get null for device, scene and clip, so _selectedClip resets too. The
            // track goes through CurrentAbletonTrackChanged so that SelectedTrack also becomes
            // null. The clip list gets an empty array rather than null.
            this.DeviceChanged?.Invoke(this, null);
            this.SelectedSceneChanged?.Invoke(this, null);
            this.SelectedClipChanged?.Invoke(this, null);
            this.CurrentAbletonTrackChanged(null);
            this.SessionViewSelectedClipsChanged?.Invoke(this, new ClipInfo[0]);
        }

        // Handle event received
        private void EventReceivedCallback(Object sender, AbletonEvent abletonEvent)
        {
            // Unknown event names are ignored; each handled event reads only Args[0].
            switch (abletonEvent.EventName)
            {
                case "CurrentAbletonTrackChanged":
                    var ablTrack = JsonConvert.DeserializeObject<AbletonTrack>(abletonEvent.Args[0]);
                    this.CurrentAbletonTrackChanged(ablTrack);
                    break;
                case "CurrentAbletonDeviceChanged":
                    // The device is built from the deserialized properties and cached in
                    // SelectedDevice before subscribers are notified.
                    var ablDevice = new AbletonDevice(JsonConvert.DeserializeObject<AbletonDeviceProperties>(abletonEvent.Args[0]));
                    this.SelectedDevice = ablDevice;
                    this.DeviceChanged?.Invoke(this, ablDevice);
                    break;
                case "CurrentAbletonTrackClipSlotsInfo":
                    var clipsInfo = JsonConvert.DeserializeObject<ClipInfo[]>(abletonEvent.Args[0]);
                    this.SessionViewSelectedClipsChanged?.Invoke(this, clipsInfo);
                    break;
                case "CurrentAbletonSceneChanged":
                    var sceneName = abletonEvent.Args[0];
                    this.SelectedSceneChanged?.Invoke(this, sceneName);
                    break;
                case "CurrentAbletonClipSlotChanged":
                    // A null or empty argument means no clip and yields null, which also clears
                    // _selectedClip.
                    var clipProps = String.IsNullOrEmpty(abletonEvent.Args[0]) ? null : JsonConvert.DeserializeObject<AbletonClip>(abletonEvent.Args[0]);
                    this.SelectedClipChanged?.Invoke(this, clipProps);
                    break;
                default:
                    break;
            }
        }

        private void ResolveDependencies()
        {
            // Singleton registrations give the same instance on every resolve, so these fields
            // share instances with anything else resolving them from this container.
            this._commandManager = this.Container.Resolve<ICommandManager>();
            this._eventListener = this.Container.Resolve<IAbletonEventListener>();
            this._connectionManager = this.Container.Resolve<IConnectionManager>();
            this._abletonViewControl = this.Container.Resolve<IAbletonViewControl>();
            this._commandSender = this.Container.Resolve<IAbletonCommandSender>();
        }

        private void RegisterDependencies()
        {
            this.Container = new Container();
            // Register the browser
            this.Container.Register<IAbletonBrowserManager, AbletonBrowserManager>();
            // Registrations without a Reuse argument, such as the browser manager and
            // CommandManager, are transient, so each resolve creates a new instance.
            this.Container.Register<IAbletonViewControl, AbletonViewControl>(Reuse.Singleton);

            // Register the eventListener as a singleton e.g once only
            this.Container.Register<IAbletonEventListener, AbletonEventListener>(Reuse.Singleton);
            this.Container.Register<ICommandManager, CommandManager>();
            this.Container.Register<IConnectionManager, ConnectionManager>(Reuse.Singleton);
            this.Container.Register<IAbletonCommandSender, AbletonCommandSender>(reuse: Reuse.Singleton);
            this.Container.Register<IAbletonCommandReceiver, AbletonCommandReceiver>(reuse: Reuse.Singleton);
        }

        private void CurrentAbletonTrackChanged(AbletonTrack track)
        {
            this.SelectedTrack = track;
            this.SelectedTrackChanged?.Invoke(this, track);
        }

        protected override void Dispose(Boolean disposing)
        {
            // Null-conditional because Dispose can run before Load has resolved the connection
            // manager.
            this._connectionManager?.Disconnect();
            this.Container?.Dispose();

            base.Dispose(disposing);
        }

        // Called to update the plugin status (shows a static UI element in Zalbevan)
        private void UpdatePluginStatus()
        {
            // A missing installation outranks a connection failure. A connection failure is
            // reported only while Live runs, so with the plugin installed and Live stopped the
            // status is Normal.
            if (!AbletonHelpers.PluginInstalled())
            {
                this.OnPluginStatusChanged(PluginStatus.Error, this.Localization.GetString("LP_PluginCheckFail"), "install");
            }
            else if (!this._connectionManager.Connected && this.ClientApplication.IsRunning())
            {
                this.OnPluginStatusChanged(PluginStatus.Error, this.Localization.GetString("LP_ConnectionFailure"), "install");
            }
            else
            {
                this.OnPluginStatusChanged(PluginStatus.Normal, null, null);
            }
        }

        // Called when the "Install" link in the UI is clicked
        public override Boolean InstallAdmin()
        {
            try
            {
                using (var tempDirectory = new TemporaryDirectory())
                {

                    var tempDir = tempDirectory.DirectoryPath;
                    // The embedded zip is extracted once to this temporary path and reused for
                    // every install location.
                    var tempZip = Path.Combine(tempDir, "LP_AbletonLive.zip");

                    AssemblyExtensions.ExtractFile(this.Assembly, "Zalbevan.AbletonPlugin.Resources.Dist.PythonPlugin11.zip", tempZip);

                    // For each plugin location (both Windows and Mac options are provided)
                    foreach (var installPath in AbletonHelpers.GetAllPluginDirectories(false))
                    {
                        // As the UIA is a self-contained DLL, we extract the plugin files instead of copying
                        var folder = Path.Combine(installPath, "Builtin", "MidiScripts");

                        // An existing MidiScripts folder is removed recursively first, because
                        // ZipFile.ExtractToDirectory throws when a target file already exists.
                        var exists = Directory.Exists(folder);
                        if (exists) {
                            // Remove the old plugin if found
                            Directory.Delete(folder, true);
                        }

                        ZipFile.ExtractToDirectory(tempZip, folder);
                        var files = Directory.GetFiles(folder);
                        // The count covers only the top-level files, since Directory.GetFiles
                        // doesn't recurse.
                        Tracer.Trace($"{files.Length} remote control files were installed in {folder}.");
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure at any location stops the remaining ones and returns false; locations
                // already finished stay installed.
                Tracer.Trace("An exception has been thrown during the installation of 'PythonPlugin11':", exc);
                return false;
            }

            return true;
        }

        // Called when the "Uninstall" link in the UI is clicked
        public override Boolean UninstallAdmin()
        {
            try
            {
                // Remove all plugin traces
                foreach (var pluginPath in AbletonHelpers.GetAllPluginDirectories())
                {
                    if (!Directory.Exists(pluginPath))
                    {
                        continue;
                    }

                    Tracer.Trace($"Zalbevan: Found plugin folder '{pluginPath}' that should be removed.");
                    Directory.Delete(pluginPath, true);
                }
            }
            catch (Exception exc)
            {
                // The first failure stops the loop and returns false; directories deleted before
                // it stay deleted.
                Tracer.Trace("An exception has been thrown when removing 'PythonPlugin11':", exc);
                return false;
            }

            return true;
        }
        #endregion
    }
}
