namespace Zalbevan
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Draws an image (of a button or of the touch wheel) and gives it as a BitmapImage (PNG).
    /// </summary>
    public class BitmapBuilder : IDisposable
    {
        public BitmapBuilder(PluginImageSize imageSize)
            : this((Int32)imageSize, (Int32)imageSize)
        {
        }

        public BitmapBuilder(Int32 width, Int32 height)
        {
            this._bitmap = new Bitmap(width, height);
            this._graphics = Graphics.FromImage(this._bitmap);
        }

        public Int32 Width => this._bitmap.Width;

        public Int32 Height => this._bitmap.Height;

        public void Clear(BitmapColor color) => this._graphics.Clear(color.Color);

        public void FillRectangle(Int32 x, Int32 y, Int32 width, Int32 height, BitmapColor color)
        {
            using (var brush = new SolidBrush(color.Color))
            {
                this._graphics.FillRectangle(brush, x, y, width, height);
            }
        }

        /// <summary>
        /// Draws an image at its own size with its top left corner at (x, y).
        /// </summary>
        public void DrawImage(BitmapImage image, Int32 x, Int32 y)
        {
            using (var bitmap = image.ToBitmap())
            {
                this._graphics.DrawImage(bitmap, x, y, bitmap.Width, bitmap.Height);
            }
        }

        /// <summary>
        /// Draws an embedded image of the calling plug-in, scaled to the image size; Int32.MinValue
        /// for x and y centres it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawLibraryImage(String imageName, PluginImageSize imageSize, Int32 x, Int32 y)
        {
            var image = BitmapImage.FromArray(EmbeddedResources.ReadBinaryFile(Assembly.GetCallingAssembly(), imageName));
            if (image.IsValid())
            {
                using (var bitmap = image.ToBitmap())
                {
                    var size = (Int32)imageSize;
                    this._graphics.DrawImage(bitmap, x == Int32.MinValue ? (this.Width - size) / 2 : x, y == Int32.MinValue ? (this.Height - size) / 2 : y, size, size);
                }
            }
        }

        /// <summary>
        /// Draws a text over the whole image, centred; a null colour is white.
        /// </summary>
        public void DrawText(String text, BitmapColor color, Int32 fontSize, Int32 lineHeight, Int32 lineCount)
            => this.DrawText(text, 0, 0, this.Width, this.Height, color, fontSize, lineHeight, lineCount);

        /// <summary>
        /// Draws a text centred in a rectangle (up to the image's right and bottom edges when no width
        /// or height is given); a null colour is white. The line height and count are the text's layout
        /// hints; the text wraps within the rectangle.
        /// </summary>
        public void DrawText(String text, Int32 x, Int32 y, Int32 width = -1, Int32 height = -1, BitmapColor color = null, Int32 fontSize = 12, Int32 lineHeight = 0, Int32 lineCount = 0)
            => this.DrawText(text, x, y, width, height, color, fontSize, BitmapAlignment.Center, BitmapAlignment.Center);

        public void DrawText(String text, Int32 x, Int32 y, Int32 width, Int32 height, BitmapColor color, Int32 fontSize, BitmapAlignment horizontalAlignment, BitmapAlignment verticalAlignment)
        {
            var rectangle = new RectangleF(x, y, width < 0 ? this.Width - x : width, height < 0 ? this.Height - y : height);
            using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(fontSize, 1), GraphicsUnit.Pixel))
            using (var brush = new SolidBrush((color ?? BitmapColor.White).Color))
            using (var format = new StringFormat { Alignment = (StringAlignment)horizontalAlignment, LineAlignment = (StringAlignment)verticalAlignment })
            {
                this._graphics.DrawString(text ?? "", font, brush, rectangle, format);
            }
        }

        public BitmapImage ToImage()
        {
            using (var stream = new MemoryStream())
            {
                this._bitmap.Save(stream, ImageFormat.Png);
                return BitmapImage.FromArray(stream.ToArray());
            }
        }

        public void Dispose()
        {
            this._graphics.Dispose();
            this._bitmap.Dispose();
        }

        /// <summary>
        /// An action's image: the icon (the bytes of an image file) above its caption.
        /// </summary>
        public static BitmapImage CreateActionImage(PluginImageSize imageSize, Byte[] icon, String text)
        {
            using (var builder = new BitmapBuilder(imageSize))
            {
                builder.Clear(BitmapColor.Black);
                var size = builder.Width;
                var image = BitmapImage.FromArray(icon);
                if (image.IsValid())
                {
                    using (var bitmap = image.ToBitmap())
                    {
                        builder._graphics.DrawImage(bitmap, size / 4, size / 8, size / 2, size / 2);
                    }
                }

                builder.DrawText(text, 0, size * 5 / 8, size, size * 3 / 8, BitmapColor.White, size / 6);
                return builder.ToImage();
            }
        }

        private readonly Bitmap _bitmap;
        private readonly Graphics _graphics;
    }
}
