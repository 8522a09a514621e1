using System;

namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// A dictionary file of After Effects, "name"="value" lines (DictionaryFile).
    /// </summary>
    public interface IDictionaryFile : IDisposable
    {
        void Load(String language);

        String GetDisplayName(String commandId);

        void ReadLines(Func<String, String, Boolean> lineAction);
    }
}
