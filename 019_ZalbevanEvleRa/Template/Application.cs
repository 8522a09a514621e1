namespace Zalbevan.Plugins
{
    using System;

    /// <summary>
    /// The application that the %%Name%% plug-in drives; none until it names its process.
    /// </summary>
    public class %%ApplicationName%% : ClientApplication
    {
        /// <summary>
        /// The application's process name (without ".exe"); null for none.
        /// </summary>
        protected override String GetProcessName() => null;

        /// <summary>
        /// The application's bundle name on macOS; null for none.
        /// </summary>
        protected override String GetBundleName() => null;
    }
}
