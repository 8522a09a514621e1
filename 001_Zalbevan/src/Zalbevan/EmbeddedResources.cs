namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Reads resources embedded in the assembly of the calling code. A resource is named by its full
    /// manifest name or by its end, with '/' or '\' allowed for '.', e.g. "DefaultWinPlugin/Resources/Icon16.png".
    /// </summary>
    public static class EmbeddedResources
    {
        /// <summary>
        /// Returns the full manifest name of the resource, or null when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static String FindFile(String fileName) => FindFile(Assembly.GetCallingAssembly(), fileName);

        /// <summary>
        /// Returns a stream on the resource, or null when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Stream GetStream(String fileName) => GetStream(Assembly.GetCallingAssembly(), fileName);

        /// <summary>
        /// Returns the text of the resource, or an empty string when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static String ReadTextFile(String fileName)
        {
            using (var stream = GetStream(Assembly.GetCallingAssembly(), fileName))
            {
                if (stream == null)
                {
                    return String.Empty;
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns the bytes of the resource, or null when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Byte[] ReadBinaryFile(String fileName) => ReadBinaryFile(Assembly.GetCallingAssembly(), fileName);

        /// <summary>
        /// Returns the image of the resource, or null when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BitmapImage ReadImage(String fileName) => ReadBinaryFile(Assembly.GetCallingAssembly(), fileName) is Byte[] bytes ? BitmapImage.FromArray(bytes) : null;

        internal static Byte[] ReadBinaryFile(Assembly assembly, String fileName)
        {
            using (var stream = GetStream(assembly, fileName))
            {
                if (stream == null)
                {
                    return null;
                }

                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes the resource to the file, creating its folder if needed. Throws FileNotFoundException when there is no such resource.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ExtractFile(String fileName, String filePath)
        {
            using (var stream = GetStream(Assembly.GetCallingAssembly(), fileName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"Embedded resource '{fileName}' not found", fileName);
                }

                IoHelpers.EnsureFileDirectoryExists(filePath);
                using (var fileStream = File.Create(filePath))
                {
                    stream.CopyTo(fileStream);
                }
            }
        }

        //#######################################################################

        private static Stream GetStream(Assembly assembly, String fileName)
        {
            var resourceName = FindFile(assembly, fileName);
            return resourceName == null ? null : assembly.GetManifestResourceStream(resourceName);
        }

        private static String FindFile(Assembly assembly, String fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                return null;
            }

            var name = Normalize(fileName);
            return assembly.GetManifestResourceNames().FirstOrDefault(resourceName =>
            {
                var normalizedResourceName = Normalize(resourceName);
                return normalizedResourceName.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || normalizedResourceName.EndsWith("." + name, StringComparison.OrdinalIgnoreCase);
            });
        }

        // Path separators become '.', and other characters that the build turns into '_' in folder names ('-', '@', ' ', ...) become '_' on both sides.
        private static String Normalize(String name)
            => new String(name.Select(c => (c == '/') || (c == '\\') ? '.' : Char.IsLetterOrDigit(c) || (c == '.') ? c : '_').ToArray());
    }
}
