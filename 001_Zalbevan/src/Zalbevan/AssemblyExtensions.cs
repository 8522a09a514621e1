namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Assembly helpers: embedded resources and the assembly's own file.
    /// </summary>
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Reads an embedded text resource, named in full or by its end (e.g. "Items.csv"). Null when there is none.
        /// </summary>
        public static String ReadTextFile(this Assembly assembly, String resourceName)
        {
            var name = FindResourceName(assembly, resourceName);
            if (name == null)
            {
                return null;
            }

            using (var stream = assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes an embedded resource to a file. The file's directory must exist.
        /// </summary>
        public static void ExtractFile(this Assembly assembly, String resourceName, String filePath)
        {
            var name = FindResourceName(assembly, resourceName) ?? throw new FileNotFoundException("Embedded resource not found", resourceName);

            using (var stream = assembly.GetManifestResourceStream(name))
            using (var file = File.Create(filePath))
            {
                stream.CopyTo(file);
            }
        }

        /// <summary>
        /// Writes an embedded resource into a directory, named by the last part of the resource name:
        /// "Zalbevan.Payload.html.pdf.css" gives "pdf.css".
        /// </summary>
        public static void ExtractFileToDirectory(this Assembly assembly, String resourceName, String directoryPath)
        {
            var baseName = Path.GetFileNameWithoutExtension(resourceName);
            var fileName = baseName.Substring(baseName.LastIndexOf('.') + 1) + Path.GetExtension(resourceName);
            assembly.ExtractFile(resourceName, Path.Combine(directoryPath, fileName));
        }

        /// <summary>
        /// The folder that holds the assembly.
        /// </summary>
        public static String GetFilePath(this Assembly assembly)
            => Path.GetDirectoryName(assembly.Location);

        /// <summary>
        /// The full path of the assembly file.
        /// </summary>
        public static String GetFilePathName(this Assembly assembly)
            => assembly.Location;

        /// <summary>
        /// The classes of the assembly with the given name (without namespace).
        /// </summary>
        public static List<Type> GetClasses(this Assembly assembly, String className)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            return types.Where(t => t.IsClass && t.Name == className).ToList();
        }

        /// <summary>
        /// The names of the embedded resources under a folder prefix: "prefix" followed by '.', '/' or '\' and a name.
        /// </summary>
        public static IEnumerable<String> GetFilesInFolder(this Assembly assembly, String folderName)
            => assembly.GetManifestResourceNames()
                .Where(n => n.Length > folderName.Length + 1
                            && n.StartsWith(folderName, StringComparison.Ordinal)
                            && (n[folderName.Length] == '.' || n[folderName.Length] == '/' || n[folderName.Length] == '\\'));

        private static String FindResourceName(Assembly assembly, String resourceName)
        {
            var names = assembly.GetManifestResourceNames();
            return names.FirstOrDefault(n => n == resourceName)
                ?? names.FirstOrDefault(n => n.EndsWith("." + resourceName, StringComparison.Ordinal));
        }
    }
}
