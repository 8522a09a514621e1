namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// The metadata of a plug-in package: its plug-in file (e.g. FooPlugin.dll) lies in the package's
    /// folder PluginFolder ("bin" unless the metadata names another).
    /// </summary>
    public class PluginLibraryPackageMetadata : LibraryPackageMetadata
    {
        public String PluginFileName { get; set; }

        public String PluginFolder { get; set; } = "bin";

        public String GetPluginDirectoryName() => this.PluginFolder;

        /// <summary>
        /// The plug-in file in the package unpacked or installed in the folder; null when it is not there.
        /// </summary>
        public String GetPluginFilePath(String directoryPath)
        {
            if (String.IsNullOrEmpty(this.PluginFileName) || String.IsNullOrEmpty(this.PluginFolder))
            {
                return null;
            }

            var filePath = Path.Combine(directoryPath, this.GetPluginDirectoryName(), this.PluginFileName);
            return File.Exists(filePath) ? filePath : null;
        }
    }
}
