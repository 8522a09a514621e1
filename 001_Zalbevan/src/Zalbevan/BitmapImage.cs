namespace Zalbevan
{
    using System;
    using System.Drawing;
    using System.IO;

    /// <summary>
    /// An image that a plug-in gives the service (its icons), kept as the bytes of its file.
    /// </summary>
    public class BitmapImage
    {
        private readonly Byte[] _bytes;

        public BitmapImage(Byte[] bytes) => this._bytes = bytes;

        public static BitmapImage FromArray(Byte[] bytes) => new BitmapImage(bytes);

        public Byte[] ToArray() => this._bytes;

        /// <summary>
        /// False when there are no bytes (e.g. a resource that was not found).
        /// </summary>
        public Boolean IsValid() => this._bytes != null && this._bytes.Length > 0;

        internal Bitmap ToBitmap()
        {
            using (var stream = new MemoryStream(this._bytes))
            {
                return new Bitmap(stream);
            }
        }
    }

    public static class BitmapImageExtensions
    {
        /// <summary>
        /// The image of an image file's bytes.
        /// </summary>
        public static BitmapImage ToImage(this Byte[] bytes) => BitmapImage.FromArray(bytes);
    }
}
