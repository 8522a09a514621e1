namespace Zalbevan
{
    using System;

    /// <summary>
    /// The names of the plug-in's images in the service's image library.
    /// </summary>
    public static class PluginLibrary
    {
        public static class FileAssetImages
        {
            public const String Masking_Subtract_Tool = "Masking_Subtract_Tool";

            public const String Masking_Intersect_Tool = "Masking_Intersect_Tool";
        }
    }
}
