namespace Zalbevan
{
    /// <summary>
    /// The health of a plug-in as the service shows it.
    /// </summary>
    public enum PluginStatus
    {
        Normal = 0,
        Error = 1,
    }
}
