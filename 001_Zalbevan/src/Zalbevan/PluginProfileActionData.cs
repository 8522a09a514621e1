namespace Zalbevan
{
    /// <summary>
    /// What a dynamic action offers the user to pick its parameter from.
    /// </summary>
    public abstract class PluginProfileActionData
    {
        /// <summary>
        /// The parameters that can be picked.
        /// </summary>
        internal abstract PluginActionParameter[] GetParameters();
    }
}
