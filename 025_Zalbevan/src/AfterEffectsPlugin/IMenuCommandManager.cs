namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// The menu commands of After Effects (MenuCommandManager).
    /// </summary>
    public interface IMenuCommandManager
    {
        PluginActionParameter[] MenuCommands { get; }

        void Load(IDictionaryFile dictionaryFile);
    }
}
