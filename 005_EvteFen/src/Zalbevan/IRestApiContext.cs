namespace Zalbevan
{
    /// <summary>
    /// Gives modules the shared service objects and resolves plugin, mode and sub-mode from route
    /// parameters.
    /// </summary>
    public interface IRestApiContext
    {
        EvteFen GetEvteFen();

        PluginManager GetPluginManager();

        Plugin GetPlugin(dynamic parameters);

        PluginMode GetPluginMode(dynamic parameters);

        /// <summary>
        /// Can return the mode itself when the mode has no sub-modes.
        /// </summary>
        PluginMode GetPluginSubMode(dynamic parameters);

        LayoutManager GetLayoutManager();

        ZalbevanDeviceManager GetDeviceManager();
    }
}
