namespace Zalbevan
{
    /// <summary>
    /// Whether the client application is installed and runs.
    /// </summary>
    public enum ClientApplicationStatus
    {
        NotInstalled = 0,
        Installed = 1,
        Running = 2,
    }
}
