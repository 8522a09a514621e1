// Stands in for Nancy (not served as a package): the JSON size limit the bootstrapper raises.
namespace Nancy.Json
{
    /// <summary>
    /// Process-wide JSON settings.
    /// </summary>
    public static class JsonSettings
    {
        /// <summary>
        /// Longest JSON text, in characters, that a response may carry; a longer one fails the request. This
        /// stand-in's default is 100 KiB of characters.
        /// </summary>
        public static int MaxJsonLength { get; set; } = 100 * 1024;
    }
}
