namespace Zalbevan
{
    using System;
    using System.IO;

    using Zalbevan.PluginInstaller;

    /// <summary>
    /// Installs and uninstalls plug-in package files: a package (a zip, e.g. FooPlugin.lplug4) is
    /// unpacked into its folder of the data directory's Zalbevan/Plugins, which the plug-in manager
    /// loads from, and its plug-in joins the loaded ones.
    /// </summary>
    public class LibraryPackageManager
    {
        private readonly INativeApi _nativeApi;
        private readonly PluginManager _pluginManager;

        public LibraryPackageManager(INativeApi nativeApi, PluginManager pluginManager)
        {
            this._nativeApi = nativeApi;
            this._pluginManager = pluginManager;
        }

        /// <summary>
        /// Installs the package file; false when it is missing, is no valid plug-in package or its
        /// plug-in is installed already (uninstall that first).
        /// </summary>
        public Boolean InstallFile(String packageFilePath, out LibraryPackageMetadata metadata)
        {
            Tracer.Trace($"Installing package '{packageFilePath}'");
            metadata = null;
            if (!File.Exists(packageFilePath))
            {
                Tracer.Error($"Package file '{packageFilePath}' not found");
                return false;
            }

            using (var temporaryDirectory = new TemporaryDirectory())
            {
                var installer = new PluginPackageInstaller();
                if (!ZipHelpers.ExtractToDirectory(packageFilePath, temporaryDirectory.DirectoryPath) || !installer.ExtractMetadataFromDirectory(temporaryDirectory.DirectoryPath))
                {
                    Tracer.Error($"'{packageFilePath}' is no valid plugin package");
                    return false;
                }

                var pluginDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath(installer.PluginName);
                if (Directory.Exists(pluginDirectoryPath))
                {
                    Tracer.Error($"Plugin '{installer.PluginName}' is already installed. You need to uninstall the old version first.");
                    return false;
                }

                temporaryDirectory.CopyAllTo(pluginDirectoryPath);
                metadata = installer.Metadata;

                var plugin = this._pluginManager.LoadPlugin(installer.Metadata.GetPluginFilePath(pluginDirectoryPath));
                if (plugin != null && !this._pluginManager.AddPlugin(plugin))
                {
                    this._pluginManager.RemovePlugin(plugin);
                }
            }

            Tracer.Trace($"Package '{metadata.Name}' version {metadata.Version} installed");
            return true;
        }

        /// <summary>
        /// Uninstalls the plug-in that the package file name (e.g. FooPlugin.lplug4) or plug-in name
        /// names; a plug-in that is not installed counts as uninstalled.
        /// </summary>
        public Boolean UninstallFile(String packageFileName)
        {
            Tracer.Trace($"Uninstalling package '{packageFileName}'");
            var pluginName = packageFileName?.TrimEndNoCase(".lplug4").TrimEndNoCase("Plugin");
            if (!LibraryPackageMetadata.VerifyName(pluginName))
            {
                Tracer.Error($"Invalid plugin name '{pluginName}'");
                return false;
            }

            var pluginDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath(pluginName);
            if (!Directory.Exists(pluginDirectoryPath))
            {
                Tracer.Trace($"Plugin directory does not exist: '{pluginDirectoryPath}'");
                return true;
            }

            var installer = new PluginPackageInstaller();
            if (!installer.ExtractMetadataFromDirectory(pluginDirectoryPath) || !pluginName.EqualsNoCase(installer.PluginName))
            {
                Tracer.Error($"'{pluginDirectoryPath}' holds no package of plugin '{pluginName}'");
                return false;
            }

            var plugin = this._pluginManager.GetPlugin(installer.PluginName);
            if (plugin != null)
            {
                this._pluginManager.RemovePlugin(plugin);
            }

            return installer.DeletePluginDirectory();
        }

        /// <summary>
        /// Tells the user how the install (or uninstall, which gives no metadata) went.
        /// </summary>
        public void ShowInstallResultMessage(Boolean succeeded, LibraryPackageMetadata metadata)
        {
            var text = !succeeded ? "The package could not be installed or uninstalled, see the log"
                : metadata != null ? $"{metadata.DisplayName} {metadata.Version} was installed"
                : "The package was uninstalled";
            this._nativeApi?.GetNativeGui()?.ShowBalloonTip(text, "Plugin package", succeeded ? BalloonTipIcon.Info : BalloonTipIcon.Error);
        }
    }
}
