using System.IO;

/// <summary>
/// The inflating stream of the hidden-string runtime. The hidden resource is not shipped and no
/// decoder is written for it: there is no stream to give back.
/// </summary>
internal static class StreamUtil
{
    public static Stream GetInflatedStream(Stream stream)
    {
        return null;
    }
}
