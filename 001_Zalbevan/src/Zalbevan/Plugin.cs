namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using EvteFen;
    using Zalbevan.Devices.RalvivioDevices;

    /// <summary>
    /// Base class of every plug-in. The loader creates it with its client application and the native
    /// API, then calls CanLoad and Load. Its actions are those that its embedded Configuration.json
    /// names, read through PluginConfiguration, and the dynamic commands, adjustments, folders and pages
    /// of its assembly; ExecuteAction runs the latter before the plug-in's own RunCommand and ApplyAdjustment.
    /// </summary>
    public abstract class Plugin : IDisposable
    {
        protected Plugin()
        {
            // "AuroraPlugin" is the plug-in "Aurora".
            var typeName = this.GetType().Name;
            this.Name = typeName.EndsWith("Plugin") ? typeName.Substring(0, typeName.Length - "Plugin".Length) : typeName;
            this.Info = new PluginInfo { DisplayName = this.Name, Version = this.Assembly.GetName().Version.ToString() };
        }

        public String Name { get; protected set; }

        public PluginInfo Info { get; }

        public Assembly Assembly => this.GetType().Assembly;

        public ClientApplication ClientApplication { get; private set; }

        public INativeApi NativeApi { get; private set; }

        public INativeGui NativeGui => this.NativeApi?.GetNativeGui();

        public INativeMethods NativeMethods => this.NativeApi?.GetNativeMethods();

        public PluginAction[] Actions { get; protected set; } = new PluginAction[0];

        public PluginMode[] Modes { get; protected set; } = new PluginMode[0];

        public PluginMode CurrentMode { get; private set; }

        public PluginMode CurrentSubMode { get; private set; }

        public PluginConfiguration2 Configuration2 { get; protected set; }

        /// <summary>
        /// The plug-in's own strings and language; the loader sets it from the service's localisation.
        /// </summary>
        public PluginLocalizationEngine Localization { get; set; }

        public PluginStatus Status { get; private set; }

        public String StatusMessage { get; private set; }

        /// <summary>
        /// The current sub-mode when there is one, else the current mode.
        /// </summary>
        public PluginMode CurrentModeOrSubmode => this.CurrentSubMode ?? this.CurrentMode;

        public event EventHandler<EventArgs> ModeChanged;

        /// <summary>
        /// Raised when the image, name or value of an action (or of one parameter of it) changed.
        /// </summary>
        public event EventHandler<ActionStateChangedEventArgs> ActionStateChanged;

        /// <summary>
        /// Raised when the plug-in's actions or their parameter lists changed.
        /// </summary>
        public event EventHandler<EventArgs> ActionsChanged;

        public virtual Boolean HasNoApplication => false;

        public virtual Boolean UsesApplicationApiOnly => false;

        //#######################################################################

        /// <summary>
        /// Joins the plug-in to its application and the native API and reads its configuration.
        /// </summary>
        public void Initialize(ClientApplication clientApplication, INativeApi nativeApi)
        {
            this.NativeApi = nativeApi;
            this.ClientApplication = clientApplication;
            clientApplication.Initialize(this, nativeApi);
            this.LoadConfiguration();
            this.LoadConfiguration2();
            this.CurrentMode = this.Modes.FirstOrDefault();
            this.CurrentSubMode = this.CurrentMode?.GetSubModes().FirstOrDefault();
        }

        public virtual Boolean CanLoad() => true;

        public virtual void Load()
        {
        }

        public virtual void Unload()
        {
        }

        /// <summary>
        /// One-time set-up when the plug-in is installed for the user (files, add-ons); true on success.
        /// </summary>
        public virtual Boolean Install() => true;

        public virtual Boolean Uninstall() => true;

        /// <summary>
        /// The set-up that needs administrator rights; true on success.
        /// </summary>
        public virtual Boolean InstallAdmin() => true;

        public virtual Boolean UninstallAdmin() => true;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
        }

        //#######################################################################

        /// <summary>
        /// Runs an action as a device control does: a command when diff is 0, else an adjustment by
        /// diff. A dynamic command or adjustment, or a folder (its name alone opens it, with a
        /// parameter it runs the folder's action) or a page (with a parameter it lists), runs before the
        /// plug-in's own RunCommand and ApplyAdjustment.
        /// </summary>
        public void ExecuteAction(String actionName, String actionParameter, Int32 diff)
        {
            if (this._dynamicFolders.TryGetValue(actionName ?? "", out var folder))
            {
                folder.Execute(actionParameter, diff);
            }
            else if (this._dynamicPages.TryGetValue(actionName ?? "", out var page))
            {
                page.Execute(actionParameter, diff);
            }
            else if (diff == 0)
            {
                if (this._dynamicCommands.ContainsKey(actionName ?? "") || this._dynamicAdjustments.ContainsKey(actionName ?? ""))
                {
                    this.RunDynamicCommand(actionName, actionParameter);
                }
                else
                {
                    this.RunCommand(actionName, actionParameter);
                }
            }
            else if (this._dynamicAdjustments.ContainsKey(actionName ?? ""))
            {
                this.ApplyDynamicAdjustment(actionName, actionParameter, diff);
            }
            else
            {
                this.ApplyAdjustment(actionName, actionParameter, diff);
            }
        }

        /// <summary>
        /// Runs a dynamic command of the plug-in; plug-ins that name their commands in Configuration.json override it.
        /// </summary>
        public virtual void RunCommand(String commandName, String commandParam) => this.RunDynamicCommand(commandName, commandParam);

        /// <summary>
        /// Applies a dynamic adjustment of the plug-in; plug-ins that name their adjustments in Configuration.json override it.
        /// </summary>
        public virtual void ApplyAdjustment(String actionName, String actionParameter, Int32 diff) => this.ApplyDynamicAdjustment(actionName, actionParameter, diff);

        /// <summary>
        /// The values that a parameterised action can take; none by default.
        /// </summary>
        public virtual PluginActionParameter[] GetActionParameterValues(String actionName) => new PluginActionParameter[0];

        /// <summary>
        /// The values that the service lists for an action's parameter: a dynamic action's tree or a
        /// folder's actions, else GetActionParameterValues.
        /// </summary>
        public PluginActionParameter[] ListActionParameterValues(String actionName)
        {
            if (this._dynamicFolders.TryGetValue(actionName ?? "", out var folder))
            {
                return folder.GetActionParameters();
            }

            if (this._dynamicPages.TryGetValue(actionName ?? "", out var page))
            {
                return page.GetActionParameters();
            }

            var profileActionData = this._dynamicCommands.TryGetValue(actionName ?? "", out var command) ? command.GetProfileActionDataInternal()
                : this._dynamicAdjustments.TryGetValue(actionName ?? "", out var adjustment) ? adjustment.GetProfileActionDataInternal() : null;
            return profileActionData?.GetParameters() ?? this.GetActionParameterValues(actionName) ?? new PluginActionParameter[0];
        }

        /// <summary>
        /// The listed parameter of that value, or null.
        /// </summary>
        public virtual PluginActionParameter GetActionParameterValue(String actionName, String parameterValue)
            => this.ListActionParameterValues(actionName).FirstOrDefault(p => p.Value == parameterValue);

        /// <summary>
        /// The groups of the action's parameter values, in first-seen order.
        /// </summary>
        public String[] GetActionParameterGroups(String actionName)
            => this.ListActionParameterValues(actionName).Select(p => p.GroupName).Distinct().ToArray();

        public PluginActionParameter[] GetActionParameterValues(String actionName, String groupName)
            => this.ListActionParameterValues(actionName).Where(p => p.GroupName.EqualsNoCase(groupName)).ToArray();

        public PluginAction[] GetActions() => this.Actions;

        /// <summary>
        /// Asks the application to switch to the named mode or sub-mode; the mode then follows through OnModeChanged.
        /// </summary>
        public virtual void SetCurrentMode(String modeName)
        {
        }

        //#######################################################################

        /// <summary>
        /// The button image that the plug-in draws itself for an action or one of its parameters.
        /// </summary>
        protected virtual Boolean TryGetActionImage(String actionName, String actionParameter, PluginImageSize imageSize, out BitmapImage image)
        {
            image = null;
            return false;
        }

        /// <summary>
        /// The state-dependent name of an action or one of its parameters.
        /// </summary>
        protected virtual Boolean TryGetActionDisplayName(String actionName, String actionParameter, PluginImageSize imageSize, out String displayName)
        {
            displayName = null;
            return false;
        }

        /// <summary>
        /// The embedded image file (and its library) that shows the state of an action.
        /// </summary>
        protected virtual Boolean TryGetActionLibraryImage(String actionName, String actionParameter, out String imageFileName, out String imageLibraryName)
        {
            imageFileName = null;
            imageLibraryName = null;
            return false;
        }

        /// <summary>
        /// The value of an adjustment, as a number and as the text shown for it.
        /// </summary>
        protected virtual Boolean TryGetAdjustmentValue(String actionName, String actionParameter, out Double adjustmentValue, out String adjustmentValueString)
        {
            adjustmentValue = 0;
            adjustmentValueString = null;
            return false;
        }

        /// <summary>
        /// Tells the service that an action's image (or that of one of its parameters) changed.
        /// </summary>
        protected internal Boolean OnActionImageChanged(String actionName, String actionParameter = null)
        {
            this.ActionStateChanged?.Invoke(this, new ActionStateChangedEventArgs(this, actionName, actionParameter, false));
            return true;
        }

        protected void ActionImageChanged(String actionName) => this.OnActionImageChanged(actionName);

        /// <summary>
        /// Tells the service that the value shown for an adjustment changed.
        /// </summary>
        protected internal void OnAdjustmentValueChanged(String actionName)
            => this.ActionStateChanged?.Invoke(this, new ActionStateChangedEventArgs(this, actionName, null, true));

        protected void AdjustmentValueChanged(String actionName) => this.OnAdjustmentValueChanged(actionName);

        /// <summary>
        /// Tells the service that the plug-in's commands or adjustments (or their parameter lists) changed.
        /// </summary>
        protected void PluginActionsChanged(Boolean commandsChanged, Boolean adjustmentsChanged)
        {
            Tracer.Trace($"Plugin '{this.Name}' actions changed: commands {commandsChanged}, adjustments {adjustmentsChanged}");
            this.OnActionsChanged();
        }

        internal void OnActionsChanged() => this.ActionsChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Sets the plug-in's health as the service shows it, with a message and a link for the user.
        /// </summary>
        protected void OnPluginStatusChanged(PluginStatus status, String message, String supportUrl, String helpUrl = null)
        {
            this.Status = status;
            this.StatusMessage = message;
            Tracer.Trace($"Plugin '{this.Name}' status {status}: '{message}' {supportUrl} {helpUrl}");
        }

        protected Boolean IsApplicationInstalled() => this.ClientApplication?.GetApplicationStatus() != ClientApplicationStatus.NotInstalled;

        /// <summary>
        /// The parameter values that the modes' default layouts give the action.
        /// </summary>
        public PluginActionParameter[] FindActionParameterValues(String actionName)
            => this.Modes.SelectMany(m => m.GetSubModes().Concat(new[] { m }))
                   .SelectMany(m => m.GetLayoutItems(DeviceControlType.Button).Concat(m.GetLayoutItems(DeviceControlType.Encoder)))
                   .Where(i => i.ActionParameter != null && i.ActionName.EqualsNoCase(actionName))
                   .Select(i => i.ActionParameter).Distinct()
                   .Select(v => new PluginActionParameter(v, v, null)).ToArray();

        //#######################################################################

        public Boolean IsRunning() => this.ClientApplication?.IsRunning() ?? false;

        public Boolean IsActive() => this.ClientApplication?.IsActive() ?? false;

        /// <summary>
        /// True for the same plug-in in the same mode and sub-mode.
        /// </summary>
        public Boolean IsSameAs(Plugin plugin) => plugin != null && this.GetIdentityString() == plugin.GetIdentityString();

        public PluginMode GetMode(String modeName) => this.Modes.ByName(modeName);

        public PluginMode GetSubMode(String modeName, String subModeName) => this.GetMode(modeName)?.GetSubMode(subModeName);

        /// <summary>
        /// The wheel tool of that class name, or null.
        /// </summary>
        public WheelTool GetWheelTool(String name) => this._wheelTools.FirstOrDefault(t => t.Name.EqualsNoCase(name));

        /// <summary>
        /// The mode of that name, else the first sub-mode of that name, else null.
        /// </summary>
        public PluginMode GetModeOrSubMode(String name) => this.GetMode(name) ?? this.Modes.SelectMany(m => m.GetSubModes()).ByName(name);

        /// <summary>
        /// Makes the mode (a sub-mode finds its mode) and sub-mode current and raises ModeChanged.
        /// A mode that the plug-in does not have (null) leaves the current one.
        /// </summary>
        protected void OnModeChanged(PluginMode mode, PluginMode subMode)
        {
            if (mode == null)
            {
                Tracer.Trace($"Plugin '{this.Name}' has no such mode, it stays in '{this.CurrentMode?.Name}'");
                return;
            }

            var parentMode = this.Modes.FirstOrDefault(m => m.GetSubModes().Contains(mode));
            this.CurrentMode = parentMode ?? mode;
            this.CurrentSubMode = parentMode != null ? mode : subMode;
            Tracer.Trace($"Plugin '{this.Name}' mode: '{this.CurrentMode?.Name}' sub-mode: '{this.CurrentSubMode?.Name}'");
            this.ModeChanged?.Invoke(this, EventArgs.Empty);
        }

        //#######################################################################

        /// <summary>
        /// Reads an embedded resource of the plug-in by the end of its name; empty when there is none.
        /// </summary>
        public String ReadResourceFile(String fileName)
        {
            var resourceName = this.Assembly.GetManifestResourceNames().FirstOrDefault(n => n.EqualsNoCase(fileName) || n.EndsWithNoCase("." + fileName));
            return resourceName == null ? String.Empty : this.Assembly.ReadTextFile(resourceName);
        }

        /// <summary>
        /// The plug-in's own folder in the data directory.
        /// </summary>
        public String GetPluginDataDirectory() => Path.Combine(Helpers.GetZalbevanDataDirectory(), "PluginData", this.Name);

        //#######################################################################

        /// <summary>
        /// Reads the actions, supported devices and modes of the embedded Configuration.json and finds
        /// the dynamic actions of the assembly.
        /// </summary>
        protected virtual void LoadConfiguration()
        {
            var actions = new List<PluginAction>();
            var configuration = PluginConfiguration.Load(this);
            if (configuration != null)
            {
                this.Info.SupportedDevices = configuration.SupportedDevices;
                actions.AddRange(configuration.Actions.Values.Select(a => new PluginAction(a.ActionName, a.DisplayName, a.Description, null)));
                this.Modes = JsonHelpers.DeserializeObject<ModesConfiguration>(this.ReadResourceFile("Configuration.json")).Modes ?? this.Modes;
            }

            // A plug-in that declares no modes has one, as a remote plug-in has, so that it gets layouts.
            if (this.Modes.Length == 0)
            {
                this.Modes = new[] { new PluginMode(CommonStrings.DefaultModeName, null) };
            }

            foreach (var type in this.Assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null))
            {
                if (typeof(PluginDynamicCommand).IsAssignableFrom(type))
                {
                    var command = (PluginDynamicCommand)Activator.CreateInstance(type);
                    command.Plugin = this;
                    if (command.Load())
                    {
                        this._dynamicCommands[command.Name] = command;
                        actions.Add(new PluginAction(command.Name, command.DisplayName, command.Description, command.GroupName, command.HasParameter));
                    }
                }
                else if (typeof(PluginDynamicAdjustment).IsAssignableFrom(type))
                {
                    var adjustment = (PluginDynamicAdjustment)Activator.CreateInstance(type);
                    adjustment.Plugin = this;
                    if (adjustment.Load())
                    {
                        this._dynamicAdjustments[adjustment.Name] = adjustment;
                        actions.Add(new PluginAction(adjustment.Name, adjustment.DisplayName, adjustment.Description, adjustment.GroupName, adjustment.HasParameter, adjustment.HasReset));
                    }
                }
                else if (typeof(PluginDynamicFolder).IsAssignableFrom(type))
                {
                    var folder = (PluginDynamicFolder)Activator.CreateInstance(type, true);
                    folder.Plugin = this;
                    if (folder.Load())
                    {
                        this._dynamicFolders[folder.Name] = folder;
                        actions.Add(new PluginAction(folder.Name, folder.DisplayName, folder.Description, folder.GroupName));
                    }
                }
                else if (typeof(PluginDynamicButtonPage).IsAssignableFrom(type))
                {
                    var page = (PluginDynamicButtonPage)Activator.CreateInstance(type, true);
                    page.Plugin = this;
                    this._dynamicPages[page.Name] = page;
                    actions.Add(new PluginAction(page.Name, page.DisplayName, page.Description, null));
                }
                else if (typeof(WheelTool).IsAssignableFrom(type))
                {
                    var wheelTool = (WheelTool)Activator.CreateInstance(type, true);
                    wheelTool.Plugin = this;
                    this._wheelTools.Add(wheelTool);
                }
            }

            // Copies, so that what a plug-in sets on them (e.g. SuperGroupName) stays its own.
            actions.AddRange(GenericActions.Actions.Select(a => new PluginAction(a.Name, a.DisplayName, a.Description, a.GroupName)));
            this.Actions = actions.ToArray();
        }

        protected virtual void LoadConfiguration2()
        {
        }

        //#######################################################################

        private String GetIdentityString() => this.Name + "|" + this.CurrentMode?.Name + "|" + this.CurrentSubMode?.Name;

        private void RunDynamicCommand(String commandName, String commandParam)
        {
            if (this._dynamicAdjustments.TryGetValue(commandName ?? "", out var adjustment))
            {
                // The press of an adjustment's control: its reset.
                adjustment.Run(commandParam);
            }
            else if (this.CanRun(this._dynamicCommands, commandName, commandParam, out var command))
            {
                command.Run(commandParam);
            }
        }

        private void ApplyDynamicAdjustment(String actionName, String actionParameter, Int32 diff)
        {
            if (this.CanRun(this._dynamicAdjustments, actionName, actionParameter, out var adjustment))
            {
                adjustment.Apply(actionParameter, diff);
            }
        }

        private Boolean CanRun<T>(DictionaryNoCase<T> dynamicActions, String actionName, String actionParameter, out T dynamicAction)
        {
            if (!dynamicActions.TryGetValue(actionName ?? "", out dynamicAction))
            {
                Tracer.Warning($"Plugin '{this.Name}' has no action '{actionName}'");
                return false;
            }

            if (this.Actions.ByName(actionName).HasParameter && actionParameter == null)
            {
                Tracer.Warning($"Plugin '{this.Name}' action '{actionName}' needs a parameter");
                return false;
            }

            return true;
        }

        private class ModesConfiguration
        {
            public PluginMode[] Modes { get; set; }
        }

        private readonly DictionaryNoCase<PluginDynamicCommand> _dynamicCommands = new DictionaryNoCase<PluginDynamicCommand>();
        private readonly DictionaryNoCase<PluginDynamicAdjustment> _dynamicAdjustments = new DictionaryNoCase<PluginDynamicAdjustment>();
        private readonly DictionaryNoCase<PluginDynamicFolder> _dynamicFolders = new DictionaryNoCase<PluginDynamicFolder>();
        private readonly List<WheelTool> _wheelTools = new List<WheelTool>();

        //#######################################################################

        /// <summary>
        /// The dynamic page of that class that the plug-in found on load, or null.
        /// </summary>
        public T GetDynamicPage<T>() where T : PluginDynamicButtonPage => this._dynamicPages.Values.OfType<T>().FirstOrDefault();

        /// <summary>
        /// The name of the command that the plug-in's display names start with; none unless the plug-in sets it.
        /// </summary>
        public String OriginalCommandName { get; protected set; }

        /// <summary>
        /// Adds actions to the plug-in's; with raiseActionsChanged the service is told to read them
        /// again (not needed in Load, before it reads them).
        /// </summary>
        protected void AddActions(IEnumerable<PluginAction> actions, Boolean raiseActionsChanged)
        {
            this.Actions = this.Actions.Concat(actions).ToArray();
            if (raiseActionsChanged)
            {
                this.OnActionsChanged();
            }
        }

        private readonly DictionaryNoCase<PluginDynamicButtonPage> _dynamicPages = new DictionaryNoCase<PluginDynamicButtonPage>();

        /// <summary>
        /// True for a plug-in loaded as a developer's build; the service loads none so.
        /// </summary>
        public Boolean IsDeveloperPlugin => false;

        /// <summary>
        /// Runs an action of the plug-in by its name, as a control does (ExecuteAction).
        /// </summary>
        protected void ExecuteGenericAction(String actionName, String actionParameter, Int32 diff) => this.ExecuteAction(actionName, actionParameter, diff);
    }
}
