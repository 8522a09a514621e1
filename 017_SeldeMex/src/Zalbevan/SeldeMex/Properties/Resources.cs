namespace Zalbevan.SeldeMex.Properties
{
    using System;

    /// <summary>
    /// The library's resources. LocalPath, the key of the device registration's encryption, is a
    /// secret that is not shipped: it stays blank.
    /// </summary>
    internal static class Resources
    {
        internal static String LocalPath => String.Empty;
    }
}
