namespace Zalbevan
{
    using System;

    /// <summary>
    /// Names shared by the core and the plug-ins.
    /// </summary>
    public static class CommonStrings
    {
        public const String DefaultImageLibraryName = "Default";

        public const String DefaultModeName = "Default";
    }
}
