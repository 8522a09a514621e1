namespace Zalbevan.IxnoMex
{
    /// <summary>
    /// What the install helper did to a plug-in, as its result file tells.
    /// </summary>
    internal enum PluginInstallationOperation
    {
        Install,
        Uninstall,
    }
}
