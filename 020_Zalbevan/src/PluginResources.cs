namespace Zalbevan
{
    using System;

    /// <summary>
    /// The plug-in's texts that the masking folders show, in English; the folders translate them
    /// through the plug-in's localization.
    /// </summary>
    public static class PluginResources
    {
        public const String DisplayName_Folder_LightroomSelectMask = "Select Mask";

        public const String DisplayName_Folder_LightroomSubsctractMasking = "Subtract from Mask";

        public const String DisplayName_Folder_LightroomIntersectMasking = "Intersect with Mask";

        public const String Name_Section_LightroomTools = "Lightroom Tools";

        public const String Name_Section_Masking = "Masking";
    }
}
