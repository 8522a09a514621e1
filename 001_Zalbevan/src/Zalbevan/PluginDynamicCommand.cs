namespace Zalbevan
{
    using System;

    /// <summary>
    /// A command that a plug-in declares as a class of its assembly; the plug-in finds it on load
    /// and offers it in Plugin.Actions under the class name.
    /// </summary>
    public abstract class PluginDynamicCommand
    {
        protected PluginDynamicCommand()
            : this(DeviceType.All)
        {
        }

        protected PluginDynamicCommand(DeviceType supportedDevices)
        {
            this.SupportedDevices = supportedDevices;
        }

        public String Name => this.GetType().Name;

        public DeviceType SupportedDevices { get; }

        public String DisplayName { get; set; }

        public String GroupName { get; set; }

        public String Description { get; set; }

        public Plugin Plugin { get; internal set; }

        /// <summary>
        /// True once MakeProfileAction has made it an action that runs with a parameter.
        /// </summary>
        public Boolean HasParameter { get; private set; }

        /// <summary>
        /// Makes the command one whose parameter the user picks (from a "list" or a "tree").
        /// </summary>
        protected void MakeProfileAction(String profileActionType) => this.HasParameter = true;

        protected virtual Boolean OnLoad() => true;

        protected virtual Boolean OnUnload() => true;

        protected virtual void RunCommand(String actionParameter)
        {
        }

        /// <summary>
        /// The name shown for the command with that parameter; null for its DisplayName.
        /// </summary>
        protected virtual String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => null;

        /// <summary>
        /// The image shown for the command with that parameter; null for none.
        /// </summary>
        protected virtual BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize) => null;

        /// <summary>
        /// The list or tree that the user picks the parameter from; null for none.
        /// </summary>
        protected virtual PluginProfileActionData GetProfileActionData() => null;

        /// <summary>
        /// Tells the service to redraw every button of the command.
        /// </summary>
        protected void ActionImageChanged() => this.Plugin?.OnActionImageChanged(this.Name);

        internal PluginProfileActionData GetProfileActionDataInternal() => this.GetProfileActionData();

        internal Boolean Load() => this.OnLoad();

        internal Boolean Unload() => this.OnUnload();

        internal void Run(String actionParameter) => this.RunCommand(actionParameter);
    }
}
