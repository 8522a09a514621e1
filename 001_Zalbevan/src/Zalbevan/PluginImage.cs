namespace Zalbevan
{
    using System;

    /// <summary>
    /// An image of an image library, by name.
    /// </summary>
    public class PluginImage
    {
        public String ImageName { get; }

        public String ImageLibrary { get; }

        public PluginImage(String imageName, String imageLibrary)
        {
            this.ImageName = imageName;
            this.ImageLibrary = imageLibrary;
        }
    }
}
