namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using EvteFen;

    /// <summary>
    /// Base class of every plug-in. The loader creates it with its client application and the native
    /// API, then calls CanLoad and Load. Its actions are those that its embedded Configuration.json
    /// names, read through PluginConfiguration, and the dynamic commands and adjustments of its
    /// assembly; RunCommand and ApplyAdjustment reach the latter unless the plug-in overrides them.
    /// </summary>
    public abstract class Plugin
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

        public event EventHandler<EventArgs> ModeChanged;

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

        //#######################################################################

        /// <summary>
        /// Runs a dynamic command of the plug-in; plug-ins that name their commands in Configuration.json override it.
        /// </summary>
        public virtual void RunCommand(String actionName, String actionParameter)
        {
            if (this.CanRun(this._dynamicCommands, actionName, actionParameter, out var command))
            {
                command.Run(actionParameter);
            }
        }

        /// <summary>
        /// Applies a dynamic adjustment of the plug-in; plug-ins that name their adjustments in Configuration.json override it.
        /// </summary>
        public virtual void ApplyAdjustment(String actionName, String actionParameter, Int32 diff)
        {
            if (this.CanRun(this._dynamicAdjustments, actionName, actionParameter, out var adjustment))
            {
                adjustment.Apply(actionParameter, diff);
            }
        }

        /// <summary>
        /// The values that a parameterised action can take; none by default.
        /// </summary>
        public virtual PluginActionParameter[] GetActionParameterValues(String actionName) => new PluginActionParameter[0];

        /// <summary>
        /// The groups of the action's parameter values, in first-seen order.
        /// </summary>
        public String[] GetActionParameterGroups(String actionName)
            => this.GetActionParameterValues(actionName).Select(p => p.GroupName).Distinct().ToArray();

        public PluginActionParameter[] GetActionParameterValues(String actionName, String groupName)
            => this.GetActionParameterValues(actionName).Where(p => p.GroupName.EqualsNoCase(groupName)).ToArray();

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

        /// <summary>
        /// The mode of that name, else the first sub-mode of that name, else null.
        /// </summary>
        public PluginMode GetModeOrSubMode(String name) => this.GetMode(name) ?? this.Modes.SelectMany(m => m.GetSubModes()).ByName(name);

        /// <summary>
        /// Makes the mode (a sub-mode finds its mode) and sub-mode current and raises ModeChanged.
        /// </summary>
        protected void OnModeChanged(PluginMode mode, PluginMode subMode)
        {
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

            foreach (var type in this.Assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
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
            }

            actions.AddRange(GenericActions);
            this.Actions = actions.ToArray();
        }

        /// <summary>
        /// The actions that the service itself runs for every plug-in; their names start with '@'.
        /// </summary>
        private static readonly PluginAction[] GenericActions =
        {
            new PluginAction("@None", "None", null, null),
            new PluginAction("@ActivateZalbevanConfiguration", "Open configuration", null, null),
            new PluginAction("@ActivateClientApplication", "Activate application", null, null),
            new PluginAction("@ActivateAnyClientApplication", "Activate any application", null, null),
            new PluginAction("@ToggleKeyboardMode", "Toggle keyboard mode", null, null),
            new PluginAction("@MouseDoubleClick", "Mouse double click", null, null),
            new PluginAction("@MouseDragAndDropHorizontally", "Drag horizontally", null, null),
            new PluginAction("@MouseDragAndDropVertically", "Drag vertically", null, null),
        };

        protected virtual void LoadConfiguration2()
        {
        }

        //#######################################################################

        private String GetIdentityString() => this.Name + "|" + this.CurrentMode?.Name + "|" + this.CurrentSubMode?.Name;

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
    }
}
