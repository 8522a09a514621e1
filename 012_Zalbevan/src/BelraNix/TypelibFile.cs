namespace BelraNix
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    using Zalbevan;

    /// <summary>
    /// A small named value kept as a file in the Zalbevan data folder. Read and write errors are
    /// thrown to the caller.
    /// </summary>
    public class TypelibFile
    {
        private readonly String _filePath;

        public TypelibFile(String name) => this._filePath = Path.Combine(Helpers.GetZalbevanDataDirectory(), name);

        /// <summary>
        /// Returns the stored text, or null when the file is missing or empty.
        /// </summary>
        public String ReadString()
        {
            if (!File.Exists(this._filePath))
            {
                return null;
            }

            var text = File.ReadAllText(this._filePath, Encoding.UTF8).Trim();
            return text.Length == 0 ? null : text;
        }

        public void WriteString(String text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this._filePath));
            File.WriteAllText(this._filePath, text, Encoding.UTF8);
        }

        /// <summary>
        /// Returns the stored bytes when there are at least minimumLength of them; otherwise stores
        /// and returns newLength new random bytes.
        /// </summary>
        public Byte[] ReadBytes(Int32 minimumLength, Int32 newLength)
        {
            if (File.Exists(this._filePath))
            {
                var bytes = File.ReadAllBytes(this._filePath);
                if (bytes.Length >= minimumLength)
                {
                    return bytes;
                }
            }

            var newBytes = new Byte[newLength];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(newBytes);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(this._filePath));
            File.WriteAllBytes(this._filePath, newBytes);
            return newBytes;
        }
    }
}
