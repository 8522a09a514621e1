namespace Zalbevan
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;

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

        /// <summary>
        /// The width and height of the image.
        /// </summary>
        public BitmapImageInfo GetImageInfo()
        {
            using (var bitmap = this.ToBitmap())
            {
                return new BitmapImageInfo(bitmap.Width, bitmap.Height);
            }
        }

        /// <summary>
        /// The pixels as 32-bit ARGB, 4 bytes each in memory order (blue, green, red, alpha), row by row.
        /// </summary>
        public Byte[] GetArgbBytes()
        {
            using (var bitmap = this.ToBitmap())
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var bytes = new Byte[bitmap.Width * bitmap.Height * 4];
                    for (var y = 0; y < bitmap.Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + (y * data.Stride), bytes, y * bitmap.Width * 4, bitmap.Width * 4);
                    }

                    return bytes;
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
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
