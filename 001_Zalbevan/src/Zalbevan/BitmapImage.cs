namespace Zalbevan
{
    using System;

    /// <summary>
    /// An image that a plug-in gives the service (its icons), kept as the bytes of its file.
    /// </summary>
    public class BitmapImage
    {
        private readonly Byte[] _bytes;

        public BitmapImage(Byte[] bytes) => this._bytes = bytes;

        public static BitmapImage FromArray(Byte[] bytes) => new BitmapImage(bytes);

        public Byte[] ToArray() => this._bytes;
    }
}
