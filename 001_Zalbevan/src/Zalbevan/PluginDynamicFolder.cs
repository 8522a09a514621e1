namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Zalbevan.Devices.RalvivioDevices;

    /// <summary>
    /// A folder of actions that a plug-in declares as a class of its assembly. The plug-in finds it
    /// on load and offers it as an action under the class name: pressed alone it opens the folder,
    /// with a parameter it runs the folder's action of that parameter. The folder lists its actions
    /// per control, position by position, as names made by CreateCommandName and CreateAdjustmentName
    /// (or the navigation names), and gets back the parameter it gave them.
    /// </summary>
    public abstract class PluginDynamicFolder
    {
        public const String NavigateUpActionName = "NavigateUp";

        public const String NavigateLeftActionName = "NavigateLeft";

        public const String NavigateRightActionName = "NavigateRight";

        public String Name => this.GetType().Name;

        public String DisplayName { get; set; }

        public String GroupName { get; set; }

        public String Description { get; set; }

        /// <summary>
        /// The plug-in, set once the folder is created.
        /// </summary>
        public Plugin Plugin { get; internal set; }

        public PluginDynamicFolderNavigation Navigation { get; set; }

        /// <summary>
        /// The device on which the folder is not offered.
        /// </summary>
        public DeviceType UnsupportedDevices { get; set; }

        /// <summary>
        /// The plug-in modes in which the folder is offered; empty for every mode.
        /// </summary>
        public String[] SupportedModes { get; private set; } = new String[0];

        public Boolean IsActive { get; private set; }

        public void SetSupportedModes(List<String> modes) => this.SupportedModes = modes.ToArray();

        //#######################################################################

        public virtual Boolean Load() => true;

        public virtual Boolean Unload() => true;

        /// <summary>
        /// The folder was opened on the device.
        /// </summary>
        public virtual Boolean Activate() => true;

        /// <summary>
        /// The folder was closed on the device.
        /// </summary>
        public virtual Boolean Deactivate() => true;

        /// <summary>
        /// Closes the open folder.
        /// </summary>
        public void Close()
        {
            if (this.IsActive)
            {
                this.IsActive = false;
                Tracer.Trace($"Folder '{this.Name}' closed");
                this.Deactivate();
            }
        }

        //#######################################################################

        public virtual IEnumerable<String> GetButtonPressActionNames() => new String[0];

        public virtual IEnumerable<String> GetButtonPressActionNames(DeviceType deviceType) => this.GetButtonPressActionNames();

        public virtual IEnumerable<String> GetEncoderPressActionNames() => new String[0];

        public virtual IEnumerable<String> GetEncoderPressActionNames(DeviceType deviceType) => this.GetEncoderPressActionNames();

        public virtual IEnumerable<String> GetEncoderRotateActionNames() => new String[0];

        public virtual IEnumerable<String> GetEncoderRotateActionNames(DeviceType deviceType) => this.GetEncoderRotateActionNames();

        public virtual PluginDynamicFolderNavigation GetNavigationArea(DeviceType deviceType) => this.Navigation;

        /// <summary>
        /// The wheel tools (by class name) that the folder puts on the touch wheel while it is open.
        /// </summary>
        public virtual IEnumerable<String> GetWheelToolNames() => new String[0];

        //#######################################################################

        /// <summary>
        /// Runs the action of that parameter; the base handles NavigateUpActionName by closing the folder.
        /// </summary>
        public virtual void RunCommand(String actionParameter)
        {
            if (actionParameter == NavigateUpActionName)
            {
                this.Close();
            }
        }

        public virtual void ApplyAdjustment(String actionParameter, Int32 diff)
        {
        }

        /// <summary>
        /// A touch on a button of the folder; false lets the folder run the button's action as a press.
        /// </summary>
        public virtual Boolean ProcessTouchEvent(String actionParameter, DeviceTouchEvent touchEvent) => false;

        public virtual String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => null;

        public virtual String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => null;

        public virtual BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize) => null;

        public virtual BitmapImage GetAdjustmentImage(String actionParameter, PluginImageSize imageSize) => null;

        /// <summary>
        /// The text shown for an adjustment's value; null for none.
        /// </summary>
        public virtual String GetAdjustmentValue(String actionParameter) => null;

        /// <summary>
        /// The library image of an adjustment; null for its GetAdjustmentImage.
        /// </summary>
        public virtual LibraryImage GetAdjustmentLibraryImage(String actionParameter) => null;

        /// <summary>
        /// The library image of the folder's own button; null for none.
        /// </summary>
        public virtual LibraryImage GetButtonLibraryImage() => null;

        //#######################################################################

        /// <summary>
        /// The name of the folder's action of that parameter; null (an empty place) for no parameter.
        /// </summary>
        public String CreateCommandName(String actionParameter) => actionParameter == null ? null : new ActionString(this.Plugin?.Name, this.Name, actionParameter).ToString();

        public String CreateAdjustmentName(String actionParameter) => actionParameter == null ? null : new ActionString(this.Plugin?.Name, this.Name, actionParameter).ToString();

        /// <summary>
        /// Tells the service to read the button lists again.
        /// </summary>
        protected void ButtonActionNamesChanged() => this.Plugin?.OnActionsChanged();

        /// <summary>
        /// Tells the service to read the encoder lists, and their names, again.
        /// </summary>
        protected void EncoderActionNamesChanged() => this.Plugin?.OnActionsChanged();

        protected void CommandImageChanged(String actionParameter) => this.Plugin?.OnActionImageChanged(this.Name, actionParameter);

        protected void AdjustmentImageChanged(String actionParameter) => this.Plugin?.OnActionImageChanged(this.Name, actionParameter);

        protected void AdjustmentValueChanged(String actionParameter) => this.Plugin?.OnAdjustmentValueChanged(this.Name);

        //#######################################################################

        /// <summary>
        /// Opens the folder (no parameter), or runs the action of the parameter that the folder lists
        /// for the control: a press when diff is 0, else a turn by diff. The lists are read first, as
        /// a device does before a press.
        /// </summary>
        internal void Execute(String actionParameter, Int32 diff)
        {
            if (actionParameter == null)
            {
                Tracer.Trace($"Folder '{this.Name}' opened");
                this.IsActive = true;
                this.Activate();
            }
            else if (diff == 0 && this.GetButtonPressActionNames(DeviceType.All).Concat(this.GetEncoderPressActionNames(DeviceType.All))
                         .Any(n => n == actionParameter || n == this.CreateCommandName(actionParameter)))
            {
                this.RunCommand(actionParameter);
            }
            else if (diff != 0 && this.GetEncoderRotateActionNames(DeviceType.All).Contains(this.CreateAdjustmentName(actionParameter)))
            {
                this.ApplyAdjustment(actionParameter, diff);
            }
            else
            {
                Tracer.Warning($"Folder '{this.Name}' has no action '{actionParameter}'");
            }
        }

        /// <summary>
        /// The parameters of the folder's button and encoder actions, with their names.
        /// </summary>
        internal PluginActionParameter[] GetActionParameters()
        {
            var buttons = this.GetParameters(this.GetButtonPressActionNames(DeviceType.All)).Select(p => new PluginActionParameter(p, this.GetCommandDisplayName(p, PluginImageSize.Width90) ?? p, "Buttons"));
            var encoders = this.GetParameters(this.GetEncoderRotateActionNames(DeviceType.All)).Select(p => new PluginActionParameter(p, this.GetAdjustmentDisplayName(p, PluginImageSize.Width90) ?? p, "Encoders"));
            return buttons.Concat(encoders).ToArray();
        }

        private IEnumerable<String> GetParameters(IEnumerable<String> actionNames)
            => actionNames.Select(n => new ActionString(n)).Where(a => a.ActionName == this.Name && !String.IsNullOrEmpty(a.ActionParameter)).Select(a => a.ActionParameter).Distinct();
    }
}
