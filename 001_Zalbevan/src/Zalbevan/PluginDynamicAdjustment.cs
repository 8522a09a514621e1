namespace Zalbevan
{
    using System;

    /// <summary>
    /// An adjustment that a plug-in declares as a class of its assembly; the plug-in finds it on load
    /// and offers it in Plugin.Actions under the class name.
    /// </summary>
    public abstract class PluginDynamicAdjustment
    {
        protected PluginDynamicAdjustment(Boolean hasReset)
        {
            this.HasReset = hasReset;
        }

        public String Name => this.GetType().Name;

        public String DisplayName { get; set; }

        public String GroupName { get; set; }

        public String Description { get; set; }

        public Boolean HasReset { get; }

        public Plugin Plugin { get; internal set; }

        /// <summary>
        /// True once MakeProfileAction has made it an action that runs with a parameter.
        /// </summary>
        public Boolean HasParameter { get; private set; }

        /// <summary>
        /// Makes the adjustment one whose parameter the user picks (from a "list" or a "tree").
        /// </summary>
        protected void MakeProfileAction(String profileActionType) => this.HasParameter = true;

        protected virtual Boolean OnLoad() => true;

        protected virtual Boolean OnUnload() => true;

        protected virtual void ApplyAdjustment(String actionParameter, Int32 diff)
        {
        }

        /// <summary>
        /// The press of the adjustment's control: its reset.
        /// </summary>
        protected virtual void RunCommand(String actionParameter)
        {
        }

        /// <summary>
        /// The name shown for the adjustment with that parameter; null for its DisplayName.
        /// </summary>
        protected virtual String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => null;

        /// <summary>
        /// The list or tree that the user picks the parameter from; null for none.
        /// </summary>
        protected virtual PluginProfileActionData GetProfileActionData() => null;

        /// <summary>
        /// Tells the service to refresh the value shown for the adjustment.
        /// </summary>
        protected void AdjustmentValueChanged() => this.Plugin?.OnAdjustmentValueChanged(this.Name);

        internal PluginProfileActionData GetProfileActionDataInternal() => this.GetProfileActionData();

        internal void Run(String actionParameter) => this.RunCommand(actionParameter);

        internal Boolean Load() => this.OnLoad();

        internal Boolean Unload() => this.OnUnload();

        internal void Apply(String actionParameter, Int32 diff) => this.ApplyAdjustment(actionParameter, diff);
    }
}
