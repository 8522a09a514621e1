namespace Zalbevan
{
    using System;
    using System.Linq;

    /// <summary>
    /// A page of encoder actions: as a button page, and a turn with a parameter that the page lists
    /// for encoders (made by CreateAdjustmentString) runs the page's ApplyAdjustment by the diff.
    /// </summary>
    public abstract class PluginDynamicEncoderPage : PluginDynamicButtonPage
    {
        protected PluginDynamicEncoderPage(String displayName, String description)
            : base(displayName, description)
        {
        }

        protected virtual void ApplyAdjustment(String actionParameter, Int32 diff)
        {
        }

        /// <summary>
        /// The name shown for the encoder action of that parameter; null for the parameter itself.
        /// </summary>
        protected virtual String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => null;

        protected String CreateAdjustmentString(String actionParameter) => this.CreateCommandString(actionParameter);

        //#######################################################################

        internal override void Execute(String actionParameter, Int32 diff)
        {
            if (diff != 0 && actionParameter != null && this.GetActions(DeviceControlActionType.encoder).Contains(this.CreateAdjustmentString(actionParameter)))
            {
                this.ApplyAdjustment(actionParameter, diff);
            }
            else
            {
                base.Execute(actionParameter, diff);
            }
        }

        internal override PluginActionParameter[] GetActionParameters()
            => base.GetActionParameters().Concat(this.GetParameters(DeviceControlActionType.encoder).Select(p => new PluginActionParameter(p, this.GetAdjustmentDisplayName(p, PluginImageSize.Width90) ?? p, "Encoders"))).ToArray();
    }
}
