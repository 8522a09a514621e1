/*
 * Holds one action's entry in a plugin configuration: an image name and library, plus display
 * names stored per image width. The Get/Set pairs map PluginImageSize values onto DisplayName90
 * and DisplayName60, and the public setters let the loaded data fill every field.
 */
namespace EvteFen
{
    using System;

    public class PluginConfigurationAction
    {
        public string ActionName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string ImageName { get; set; }
        public string ImageLibrary { get; set; }

        public string DisplayName90 { get; set; }
        public string DisplayName60 { get; set; }

        public PluginConfigurationAction()
        {
        }

        public PluginConfigurationAction(string actionName)
        {
            this.ActionName = actionName;
        }

        /// <summary>
        /// Gives no image when ImageName is null or empty; a null library falls back to
        /// CommonStrings.DefaultImageLibraryName.
        /// </summary>
        public PluginImage GetImage() => String.IsNullOrEmpty(this.ImageName) ? null : new PluginImage(this.ImageName, this.ImageLibrary ?? CommonStrings.DefaultImageLibraryName);
        public void SetImage(string imageName, string imageLibrary)
        {
            this.ImageName = imageName;
            this.ImageLibrary = imageLibrary;
        }

        /// <summary>
        /// Only Width90 and Width60 map to fields; any other size reads as null.
        /// </summary>
        public string GetDisplayName(PluginImageSize imageSize)
        {
            switch (imageSize)
            {
                case PluginImageSize.Width90:
                    return this.DisplayName90;
                case PluginImageSize.Width60:
                    return this.DisplayName60;
            }

            return null;
        }

        /// <summary>
        /// Any size other than Width90 or Width60 is ignored, so that display name is dropped.
        /// </summary>
        public void SetDisplayName(PluginImageSize imageSize, string displayName)
        {
            switch (imageSize)
            {
                case PluginImageSize.Width90:
                    this.DisplayName90 = displayName;
                    break;

                case PluginImageSize.Width60:
                    this.DisplayName60 = displayName;
                    break;

                default:
                    break;
            }
        }
    }
}
