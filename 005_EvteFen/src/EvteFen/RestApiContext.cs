/*
 * Gives REST API code one shared access point to the application object, plugin, layout and device
 * managers, all fixed at construction. It resolves plugins, modes and sub-modes from dynamic route
 * parameters, where the name "$current" stands for whatever is active now. It also translates
 * display names, first through the plugin's own localization and then through the generic
 * plugin's.
 */
using EvteFen.Devices.Zalbevan1Devices;
using System;

namespace EvteFen
{
    public class RestApiContext : IRestApiContext
    {
        private readonly EvteFen _evteFen;
        private readonly PluginManager _pluginManager;
        private readonly LayoutManager _layoutManager;
        private readonly ZalbevanDevice1Manager _deviceManager;
        private readonly Plugin _genericPlugin;

        public RestApiContext(
                            EvteFen evteFen,
                            PluginManager pluginManager,
                            LayoutManager layoutManager,
                            ZalbevanDevice1Manager deviceManager
                            )
        {
            _evteFen = evteFen;
            _pluginManager = pluginManager;
            // The generic plugin is looked up once here and reused by every Translate call as the
            // fallback localization source.
            _genericPlugin = pluginManager.GetGenericPlugin();
            _layoutManager = layoutManager;
            _deviceManager = deviceManager;
        }

        public EvteFen GetEvteFen() => _evteFen;

        public PluginManager GetPluginManager() => _pluginManager;

        public Plugin GetPlugin(dynamic parameters)
        {
            // Only a string Value is used; an absent parameter or a non-string value gives null.
            var pluginName = parameters.pluginName?.Value as string;

            return IsCurrent(pluginName)
                    ? _pluginManager.CurrentPlugin
                    : _pluginManager.GetPlugin(pluginName);
        }

        public PluginMode GetPluginMode(dynamic parameters)
        {
            if (!(GetPlugin(parameters) is Plugin plugin))
            {
                return null;
            }

            // The plugin is resolved first, so a mode name is only looked up within that plugin.
            var modeName = parameters.modeName?.Value as string;

            return IsCurrent(modeName)
                    ? plugin.CurrentMode
                    : plugin.Modes.ByName(modeName);
        }

        public PluginMode GetPluginSubMode(dynamic parameters)
        {
            // GetPluginMode resolves the plugin again from the same parameters, so either lookup
            // failing yields null.
            if (!(GetPlugin(parameters) is Plugin plugin) || !(GetPluginMode(parameters) is PluginMode mode))
            {
                return null;
            }

            var subModeName = parameters.subModeName?.Value as string;

            var subMode = IsCurrent(subModeName)
                    ? plugin.CurrentSubMode
                    : mode.GetSubMode(subModeName);

            // When the mode has no sub-modes and none was found, the mode itself is returned. For
            // example, an unknown subModeName on a mode without sub-modes gives the mode, but on a
            // mode with sub-modes it gives null.
            if (subMode != null || mode.HasSubModes)
            {
                return subMode;
            }

            return mode;
        }

        private bool IsCurrent(string text) => text.Equals("$current");

        public LayoutManager GetLayoutManager() => _layoutManager;

        public ZalbevanDevice1Manager GetDeviceManager() => _deviceManager;

        public string Translate(Plugin plugin, string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                return displayName;
            }

            string text = "";

            // The `is true` tests treat a null Localization like a failed lookup. If neither
            // source has the key, the original displayName comes back unchanged.
            return plugin.Localization?.TryGetString(displayName, out text) is true
                    ? text
                    : _genericPlugin?.Localization.TryGetString(displayName, out text) is true
                        ? text : displayName;
        }

        /// <summary>
        /// Changes each entry in place, replacing both its DisplayName and GroupName with their
        /// translations.
        /// </summary>
        public void Translate(Plugin plugin, PluginActionParameter[] pluginActionParameters)
        {
            for (int i = 0; i < pluginActionParameters.Length; i++)
            {
                var entry = pluginActionParameters[i];
                entry.DisplayName = Translate(plugin, entry.DisplayName);
                entry.GroupName = Translate(plugin, entry.GroupName);
            }
        }
    }
}
