namespace Zalbevan
{
    /// <summary>
    /// Plug-in trace levels, from the most detailed to the most severe.
    /// </summary>
    public enum PluginTraceLevel
    {
        Verbose,
        Info,
        Warning,
        Error,
    }
}
