namespace Zalbevan.PluginInstaller
{
    using System;
    using System.IO;

    /// <summary>
    /// A plug-in package unpacked or installed in a folder: its metadata, checked, and the folder
    /// of the data directory's Zalbevan/Plugins that it is installed in.
    /// </summary>
    public class PluginPackageInstaller
    {
        public PluginLibraryPackageMetadata Metadata { get; private set; }

        public String PluginName { get; private set; }

        public String PluginDirectoryPath { get; private set; }

        /// <summary>
        /// The folder that the plug-in of this name is installed in.
        /// </summary>
        public static String GetPluginDirectoryPath(String pluginName) => Path.Combine(Helpers.GetZalbevanDataDirectory(), "Plugins", pluginName);

        /// <summary>
        /// Reads and checks the metadata of the package in the folder; false when it is missing,
        /// names no plug-in or lacks the plug-in file.
        /// </summary>
        public Boolean ExtractMetadataFromDirectory(String directoryPath)
        {
            if (!LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(directoryPath, out var metadata))
            {
                return false;
            }

            var error = metadata.GetPackageType() != LibraryPackageType.Plugin ? "Invalid package type"
                : !metadata.VerifyName() ? $"Invalid plugin name, regex pattern for plugin name is \"{LibraryPackageMetadata.LibraryPackageNameRegexPattern}\""
                : String.IsNullOrEmpty(metadata.DisplayName) ? "Missing plugin display name"
                : !Version.TryParse(metadata.Version, out _) ? "Invalid plugin version"
                : metadata.GetPluginFilePath(directoryPath) == null ? "Missing plugin file"
                : null;
            if (error != null)
            {
                Tracer.Error($"{error} in package '{directoryPath}'");
                return false;
            }

            this.Metadata = metadata;
            this.PluginName = metadata.Name;
            this.PluginDirectoryPath = directoryPath;
            return true;
        }

        public Boolean DeletePluginDirectory() => IoHelpers.DeleteDirectory(this.PluginDirectoryPath);
    }
}
