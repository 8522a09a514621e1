/*
 * Event arguments carrying one plugin name, set by the constructor and read-only afterwards.
 */
namespace EvteFen
{
    using System;

    public class ApplicationProfilePluginSettingsModifiedEventArgs : EventArgs
    {
        public String PluginName { get; }

        public ApplicationProfilePluginSettingsModifiedEventArgs(String pluginName)
        {
            this.PluginName = pluginName;
        }
    }
}
