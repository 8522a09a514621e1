/*
 * Declares one context supplying the main application object, plugin, layout and device managers,
 * plugins and modes resolved from untyped parameters, and per-plugin translation of names and
 * action parameters.
 */
namespace EvteFen
{
    using System;

    using EvteFen.Devices.Zalbevan1Devices;

    public interface IRestApiContext
    {
        EvteFen GetEvteFen();

        PluginManager GetPluginManager();

        Plugin GetPlugin(Object parameters);

        PluginMode GetPluginMode(Object parameters);

        PluginMode GetPluginSubMode(Object parameters);

        LayoutManager GetLayoutManager();

        ZalbevanDevice1Manager GetDeviceManager();

        String Translate(Plugin plugin, String displayName);

        void Translate(Plugin plugin, PluginActionParameter[] pluginActionParameters);
    }
}
