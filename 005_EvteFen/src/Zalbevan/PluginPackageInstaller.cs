namespace Zalbevan.PluginInstaller
{
    using System;
    using System.IO;

    /// <summary>
    /// A plug-in package unpacked or installed in a folder: its metadata, checked, the folder of the
    /// data directory's Zalbevan/Plugins that it is installed in, and its plug-in's install hooks.
    /// </summary>
    public class PluginPackageInstaller
    {
        private readonly INativeApi _nativeApi;

        /// <summary>
        /// The native layer is given to the plug-in that the install and uninstall calls load.
        /// </summary>
        public PluginPackageInstaller(INativeApi nativeApi = null)
        {
            this._nativeApi = nativeApi;
        }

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

        /// <summary>
        /// Deletes the folder, and with it the crash marker of its plug-in file.
        /// </summary>
        public Boolean DeletePluginDirectory()
        {
            var pluginFilePath = this.Metadata?.GetPluginFilePath(this.PluginDirectoryPath);
            if (pluginFilePath != null)
            {
                PluginCrashChecker.DeleteCrashReports(pluginFilePath);
            }

            return IoHelpers.DeleteDirectory(this.PluginDirectoryPath);
        }

        /// <summary>
        /// Loads the package's plug-in and calls its Install(); false when it cannot be loaded or fails.
        /// </summary>
        public Boolean CallInstallMethod() => this.CallPluginMethod(nameof(Plugin.Install), plugin => plugin.Install());

        /// <summary>
        /// Loads the package's plug-in and calls its Uninstall(); false when it cannot be loaded or fails.
        /// </summary>
        public Boolean CallUninstallMethod() => this.CallPluginMethod(nameof(Plugin.Uninstall), plugin => plugin.Uninstall());

        /// <summary>
        /// The processes to close before the plug-in is installed: no plug-in names any.
        /// </summary>
        public String[] CallGetProcessNamesToCloseBeforeInstallMethod() => new String[0];

        /// <summary>
        /// The processes to close before the plug-in is uninstalled: no plug-in names any.
        /// </summary>
        public String[] CallGetProcessNamesToCloseBeforeUninstallMethod() => new String[0];

        private Boolean CallPluginMethod(String methodName, Func<Plugin, Boolean> method)
        {
            var plugin = PluginLoader.Load(this.Metadata?.GetPluginFilePath(this.PluginDirectoryPath), this._nativeApi);
            if (plugin == null)
            {
                Tracer.Error($"Cannot load the plugin of package '{this.PluginDirectoryPath}' to call {methodName}");
                return false;
            }

            try
            {
                Tracer.Trace($"Calling {methodName} of plugin '{this.PluginName}'");
                return method(plugin);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{methodName} of plugin '{this.PluginName}' failed");
                return false;
            }
            finally
            {
                plugin.Dispose();
            }
        }
    }
}
