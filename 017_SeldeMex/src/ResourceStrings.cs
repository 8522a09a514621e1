/// <summary>
/// The hidden strings of this library. They are not decoded: every one reads as an empty string.
/// </summary>
internal static class ResourceStrings
{
    public static string GetString(int index)
    {
        return string.Empty;
    }
}
