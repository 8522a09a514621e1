namespace Zalbevan
{
    using System;
    using System.Net;

    /// <summary>
    /// The plug-in installations that come from outside the service: the install helper's events and
    /// error reports, and installations from the plug-in marketplace, a web server whose address is
    /// the setting Marketplace/Url. A marketplace package is fetched from {Url}/plugins/{id}/package.
    /// </summary>
    public class PluginInstallationManager
    {
        private readonly INativeApi _nativeApi;
        private readonly PluginManager _pluginManager;

        public PluginInstallationManager(INativeApi nativeApi, PluginManager pluginManager)
        {
            this._nativeApi = nativeApi;
            this._pluginManager = pluginManager;
        }

        /// <summary>
        /// The install helper has started installing a plug-in; its progress is served on the port.
        /// Tells the user; false for no valid port.
        /// </summary>
        public Boolean SendInstallationStartedEvent(Int32 port)
        {
            if (port <= 0 || port > 65535)
            {
                Tracer.Error($"Plugin installation started with invalid port {port}");
                return false;
            }

            Tracer.Trace($"Plugin installation started, progress on port {port}");
            this._nativeApi?.GetNativeGui()?.ShowBalloonTip("A plugin is being installed", "Plugin installation", BalloonTipIcon.Info);
            return true;
        }

        public void ReportError(ZalbevanErrorCodes errorCode, String message, Exception exception)
        {
            Tracer.Error($"Plugin installation error {errorCode}: {message}", exception);
            this._nativeApi?.GetNativeGui()?.ShowBalloonTip(message, "Plugin installation", BalloonTipIcon.Error);
        }

        /// <summary>
        /// Downloads the plug-in package of that marketplace id and installs it.
        /// </summary>
        public Boolean RequestPluginInstallationFromMarketplace(String pluginId)
        {
            var marketplaceUrl = ZalbevanSettings.Instance.Get("Url", null, "Marketplace");
            if (String.IsNullOrEmpty(marketplaceUrl) || String.IsNullOrWhiteSpace(pluginId))
            {
                this.ReportError(ZalbevanErrorCodes.MissingArgument, String.IsNullOrWhiteSpace(pluginId) ? "No plugin to install" : "No marketplace address (setting Marketplace/Url)", null);
                return false;
            }

            using (var temporaryDirectory = new TemporaryDirectory())
            {
                var packageFilePath = temporaryDirectory.MakeFilePath("package.lplug4");
                try
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadFile($"{marketplaceUrl.TrimEnd('/')}/plugins/{Uri.EscapeDataString(pluginId.Trim())}/package", packageFilePath);
                    }
                }
                catch (WebException ex)
                {
                    this.ReportError(ZalbevanErrorCodes.WebException, $"Cannot download plugin '{pluginId}' from the marketplace", ex);
                    return false;
                }

                var packageManager = this._pluginManager.LibraryPackageManager;
                var installed = packageManager.InstallFile(packageFilePath, out var metadata);
                packageManager.ShowInstallResultMessage(installed, metadata);
                return installed;
            }
        }
    }
}
