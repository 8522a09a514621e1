namespace Zalbevan
{
    /// <summary>
    /// The operating system that the update statistics report.
    /// </summary>
    public enum ZalbevanOperatingSystem
    {
        Unknown,
        Windows,
        MacOs,
    }
}
