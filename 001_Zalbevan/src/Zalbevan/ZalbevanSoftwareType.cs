namespace Zalbevan
{
    /// <summary>
    /// The kind of Zalbevan software that runs; the update check asks for the latest version of it.
    /// </summary>
    public enum ZalbevanSoftwareType
    {
        None,
        PluginApiV2,
    }
}
