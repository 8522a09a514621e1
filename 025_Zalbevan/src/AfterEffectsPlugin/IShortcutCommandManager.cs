using System;

namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// The keyboard shortcuts of After Effects (ShortcutCommandManager).
    /// </summary>
    public interface IShortcutCommandManager
    {
        PluginActionParameter[] ShortcutCommands { get; }

        void Load(IDictionaryFile dictionaryFile);

        KeyboardKey GetKeyboardKey(String shortcutName);
    }
}
