namespace Zalbevan
{
    public class RestApiContext : IRestApiContext
    {
        private readonly EvteFen _evteFen;
        private readonly PluginManager _pluginManager;
        private readonly LayoutManager _layoutManager;
        private readonly ZalbevanDeviceManager _deviceManager;


        public RestApiContext(EvteFen evteFen, PluginManager pluginManager, LayoutManager layoutManager, ZalbevanDeviceManager deviceManager)
        {
            this._evteFen = evteFen;
            this._pluginManager = pluginManager;
            this._layoutManager = layoutManager;
            this._deviceManager = deviceManager;
        }


        public EvteFen GetEvteFen()
        {
            return this._evteFen;
        }


        public PluginManager GetPluginManager()
        {
            return this._pluginManager;
        }


        /// <summary>
        /// Null is returned when no plugin matches the name.
        /// </summary>
        public Plugin GetPlugin(dynamic parameters)
        {
            // The id must be present: IsCurrent calls Equals on it, so a missing id throws.
            string pluginId = parameters.pluginId?.Value as string;
            return IsCurrent(pluginId) ? this._pluginManager.CurrentPlugin : this._pluginManager.GetPlugin(pluginId);
        }


        public PluginMode GetPluginMode(dynamic parameters)
        {
            var plugin = this.GetPlugin(parameters) as Plugin;
            if (plugin == null)
            {
                return null;
            }

            string pluginModeId = parameters.pluginModeId?.Value as string;
            // The mode id comes from the route, while the plugin is resolved from the same
            // parameters.
            return IsCurrent(pluginModeId) ? plugin.CurrentMode : plugin.Modes.ByName(pluginModeId);
        }


        public PluginMode GetPluginSubMode(dynamic parameters)
        {
            var plugin = this.GetPlugin(parameters) as Plugin;
            var pluginMode = this.GetPluginMode(parameters) as PluginMode;
            if (plugin == null || pluginMode == null)
            {
                return null;
            }

            string pluginSubModeId = parameters.pluginSubModeId?.Value as string;
            // "@current" takes the plugin's current sub-mode even when it is not under the
            // resolved mode.
            var pluginSubMode = IsCurrent(pluginSubModeId) ? plugin.CurrentSubMode : pluginMode.GetSubMode(pluginSubModeId);
            // A mode without sub-modes stands in for its own sub-mode, so a missing sub-mode is
            // not an error there.
            if ((pluginSubMode == null) && (pluginMode.HasSubModes == false))
            {
                return pluginMode;
            }

            return pluginSubMode;
        }


        private bool IsCurrent(string text)
        {
            // Case-sensitive match on the literal "@current".
            return text.Equals("@current");
        }


        public LayoutManager GetLayoutManager()
        {
            return this._layoutManager;
        }


        public ZalbevanDeviceManager GetDeviceManager()
        {
            return this._deviceManager;
        }
    }
}
