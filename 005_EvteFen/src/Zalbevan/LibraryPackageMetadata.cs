namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;

    /// <summary>
    /// What a library package (a zip file, e.g. FooPlugin.lplug4) says of itself in the JSON file
    /// metadata/LibraryPackage.json, e.g. {"Type":"Plugin","Name":"Foo","DisplayName":"Foo","Version":"1.0"}.
    /// </summary>
    public class LibraryPackageMetadata
    {
        public const String MetadataDirectoryName = "metadata";

        public const String MetadataFileName = "LibraryPackage.json";

        public const String LibraryPackageNameRegexPattern = "^[A-Za-z][A-Za-z0-9]*$";

        public String Type { get; set; }

        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Version { get; set; }

        public LibraryPackageType GetPackageType() => Enum.TryParse(this.Type, true, out LibraryPackageType type) ? type : LibraryPackageType.Unknown;

        public Boolean VerifyName() => VerifyName(this.Name);

        /// <summary>
        /// A package name is a letter followed by letters and digits, so that it names a folder and a class.
        /// </summary>
        public static Boolean VerifyName(String name) => name != null && Regex.IsMatch(name, LibraryPackageNameRegexPattern);

        /// <summary>
        /// Reads the metadata of the package unpacked or installed in the folder; false when it is missing or no JSON.
        /// </summary>
        public static Boolean TryReadFromDirectory<T>(String directoryPath, out T metadata) where T : LibraryPackageMetadata
        {
            var json = IoHelpers.ReadTextFile(Path.Combine(directoryPath, MetadataDirectoryName, MetadataFileName));
            if (json == null || !JsonHelpers.TryDeserializeObject(json, out metadata) || metadata == null)
            {
                Tracer.Warning($"No package metadata in '{directoryPath}'");
                metadata = null;
                return false;
            }

            return true;
        }
    }
}
