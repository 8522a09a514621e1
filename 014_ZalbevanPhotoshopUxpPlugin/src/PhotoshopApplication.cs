namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;
    using System.IO;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class PhotoshopApplication : AdobeClientApplication
    {
        protected override String GetProcessName() => "PhotoshopUxp";
        protected override String GetBundleName() => null;

        public CameraRawWindow CameraRawWindow { get; set; }

        public PhotoshopApplication()
            : base("com.adobe.photoshop")
        {
        }

        public override void Activate()
        {
            try
            {
                // On the Mac the base activation always runs, whatever the current mode.
                if (Helpers.IsMacintosh())
                {
                    base.Activate();
                    return;
                }
                // In PanelAccess mode only the camera raw window is raised; if it is null, nothing
                // is activated.
                if (base.Plugin.CurrentMode.Name.Equals("PanelAccess"))
                {
                    this.CameraRawWindow?.Activate();
                }
                else
                {
                    base.Activate();
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace("PhotoshopApplication.Activate", ex);
            }
        }

        public String GetSettingsDirectory()
        {
            // A path is built only while the application is running; any other status gives an
            // empty string.
            switch (this.GetApplicationStatus())
            {
                case ClientApplicationStatus.Running:
                    if (Helpers.IsMacintosh())
                    {
                        // Both paths use the display name of the latest installed version, so with
                        // several versions present the newest one's settings file is chosen.
                        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library", "Preferences", this.LatestInstalledVersion.DisplayName + " Settings.txt");
                    }
                    else
                    {
                        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", this.LatestInstalledVersion.DisplayName, this.LatestInstalledVersion.DisplayName + " Settings.txt");
                    }
            }
            return String.Empty;
        }
    }
}
