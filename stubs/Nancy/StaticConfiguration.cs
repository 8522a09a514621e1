// Stands in for Nancy (not served as a package): the one global switch the bootstrapper sets.
namespace Nancy
{
    /// <summary>
    /// Process-wide settings.
    /// </summary>
    public static class StaticConfiguration
    {
        /// <summary>
        /// When false, a 500 that no error pipeline or status code handler turned into a response carries the
        /// exception's text as its body; when true (the default) the body is empty.
        /// </summary>
        public static bool DisableErrorTraces { get; set; } = true;
    }
}
