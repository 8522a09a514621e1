// Stands in for Nancy (not served as a package): reading a request body as text.
namespace Nancy.Extensions
{
    using System.IO;
    using System.Text;

    public static class StreamExtensions
    {
        /// <summary>
        /// The whole stream as UTF-8 text, read from its start when it can seek; the stream stays open.
        /// </summary>
        public static string AsString(this Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
