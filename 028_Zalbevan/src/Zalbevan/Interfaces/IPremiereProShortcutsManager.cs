/*
 * Contract that loads shortcut data and exposes it as plugin action parameters and plugin actions.
 */
namespace Zalbevan.Interfaces
{
    public interface IPremiereProShortcutsManager
    {
        #region Properties

        PluginActionParameter[] ShortcutsActions { get; }

        PluginAction[] Shortcuts { get; }

        #endregion

        #region Methods

        void Load();

        #endregion
    }
}
