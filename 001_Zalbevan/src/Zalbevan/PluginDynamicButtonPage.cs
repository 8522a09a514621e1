namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A page of button actions that a plug-in declares as a class of its assembly and fills as its
    /// application's state changes. The plug-in finds it on load, as it finds folders, and offers it as
    /// an action under the class name; with a parameter that the page lists (made by
    /// CreateCommandString) a press runs the page's RunCommand of that parameter.
    /// </summary>
    public abstract class PluginDynamicButtonPage
    {
        protected PluginDynamicButtonPage(String displayName, String description)
        {
            this.DisplayName = displayName;
            this.Description = description;
        }

        public String Name => this.GetType().Name;

        public String DisplayName { get; }

        public String Description { get; }

        /// <summary>
        /// The plug-in, set once the page is created.
        /// </summary>
        public Plugin Plugin { get; internal set; }

        //#######################################################################

        /// <summary>
        /// The full names of the page's actions for that kind of control.
        /// </summary>
        protected virtual IEnumerable<String> GetActions(DeviceControlActionType controlActionType) => new String[0];

        protected virtual void RunCommand(String actionParameter)
        {
        }

        /// <summary>
        /// The name shown for the action of that parameter; null for the parameter itself.
        /// </summary>
        protected virtual String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => null;

        protected String CreateCommandString(String actionParameter) => new ActionString(this.Plugin?.Name, this.Name, actionParameter).ToString();

        /// <summary>
        /// Tells the service to read the page's actions again.
        /// </summary>
        protected void OnActionsChanged() => this.Plugin?.OnActionsChanged();

        //#######################################################################

        /// <summary>
        /// Runs the action of the parameter that the page lists: a press when diff is 0. The lists are
        /// read first, as a device does before a press; any other parameter is traced.
        /// </summary>
        internal virtual void Execute(String actionParameter, Int32 diff)
        {
            if (diff == 0 && actionParameter != null && this.GetActions(DeviceControlActionType.button).Contains(this.CreateCommandString(actionParameter)))
            {
                this.RunCommand(actionParameter);
            }
            else
            {
                Tracer.Warning($"Page '{this.Name}' has no action '{actionParameter}'");
            }
        }

        /// <summary>
        /// The parameters of the page's actions, with their names.
        /// </summary>
        internal virtual PluginActionParameter[] GetActionParameters()
            => this.GetParameters(DeviceControlActionType.button).Select(p => new PluginActionParameter(p, this.GetCommandDisplayName(p, PluginImageSize.Width90) ?? p, "Buttons")).ToArray();

        protected IEnumerable<String> GetParameters(DeviceControlActionType controlActionType)
            => this.GetActions(controlActionType).Select(n => new ActionString(n)).Where(a => a.ActionName == this.Name && !String.IsNullOrEmpty(a.ActionParameter)).Select(a => a.ActionParameter).Distinct();
    }
}
