namespace Zalbevan
{
    using System;

    /// <summary>
    /// An action of a mode's default layout, with the controls it goes to by default and the others it may go to.
    /// </summary>
    public class PluginModeLayoutItem
    {
        public String ActionName { get; set; }

        public String ActionParameter { get; set; }

        public DeviceControl[] DefaultControls { get; set; } = new DeviceControl[0];

        public DeviceControl[] OtherControls { get; set; } = new DeviceControl[0];

        public PluginModeLayoutItem()
        {
        }

        public PluginModeLayoutItem(String actionName, String actionParameter, DeviceControl[] defaultControls, DeviceControl[] otherControls)
        {
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
            this.DefaultControls = defaultControls;
            this.OtherControls = otherControls;
        }
    }
}
