namespace Zalbevan
{
    /// <summary>
    /// The navigation controls that the service adds to an open folder.
    /// </summary>
    public enum PluginDynamicFolderNavigation
    {
        /// <summary>
        /// None: the folder places its own navigation actions.
        /// </summary>
        None = 0,
        ButtonOnly = 1,
        ButtonArea = 2,
        ListAndButtons = 3,
    }
}
