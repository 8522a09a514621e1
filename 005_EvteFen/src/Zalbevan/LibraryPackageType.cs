namespace Zalbevan
{
    /// <summary>
    /// What a library package holds, as the Type of its metadata names it.
    /// </summary>
    public enum LibraryPackageType
    {
        Unknown = 0,
        Plugin = 1,
    }
}
