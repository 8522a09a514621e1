namespace Zalbevan
{
    using System;

    /// <summary>
    /// An Adobe desktop application, found among the installed Adobe products by its SAP code: its
    /// latest installed version gives the process and bundle names.
    /// </summary>
    public abstract class AdobeClientApplication : ClientApplication
    {
        protected AdobeClientApplication(String sapCode)
        {
            var adobeProducts = new AdobeProducts();
            adobeProducts.Read();
            this.LatestInstalledVersion = adobeProducts.GetProduct(sapCode);
        }

        /// <summary>
        /// The latest installed version, or null when the product is not installed.
        /// </summary>
        public AdobeProduct LatestInstalledVersion { get; }

        protected override String GetProcessName() => this.LatestInstalledVersion?.ProcessName;

        protected override String GetBundleName() => this.LatestInstalledVersion?.BundleName;

        public override ClientApplicationStatus GetApplicationStatus()
            => this.IsRunning() ? ClientApplicationStatus.Running : this.LatestInstalledVersion == null ? ClientApplicationStatus.NotInstalled : ClientApplicationStatus.Installed;
    }
}
