/*
 * Represents the editor as a client application. It fixes the process name, builds a settings file
 * path from the latest installed version's display name, and on non-Mac systems sends activation
 * to a Camera Raw window while the plugin is in PanelAccess mode. Constants name the pieces of the
 * keyboard shortcut file paths.
 */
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

        /// <summary>
        /// Set from outside. Activate uses it only in PanelAccess mode on non-Mac systems, and
        /// skips it while it is null.
        /// </summary>
        public CameraRawWindow CameraRawWindow { get; set; }

        // The parts of the paths of the editor's keyboard shortcut files: the user's own file in the
        // settings folder, else <installation>/Locales/<language>/Support Files/Shortcuts/<Mac|Win>/
        // Default Keyboard Shortcuts.kys.
        public const String HISTORY_KEY_SHORTCUTS_FILE = "Keyboard Shortcuts.psp";
        public const String SETTINGS_PATH = "Locales";
        public const String KEYBOARD_SETTINGS_FOLDER = "Support Files";
        public const String SHORTCUTS_FOLDER = "Shortcuts";
        public const String MAC_SHORTCUTS_FILE = "Mac";
        public const String WIN_SHORTCUTS_FILE = "Win";
        public const String DEFAULT_SHORTCUTS_FILE = "Default Keyboard Shortcuts.kys";

        public PhotoshopApplication()
            : base("com.adobe.photoshop")
        {
        }

        /// <summary>
        /// On a Mac the base activation always runs. On other systems the current mode name
        /// decides: in PanelAccess mode only the CameraRawWindow is activated, and nothing happens
        /// if it is null. Any exception is traced and not rethrown, including one from a null
        /// plugin or mode, so callers never see a failure.
        /// </summary>
        public override void Activate()
        {
            try
            {
                if (Helpers.IsMacintosh())
                {
                    base.Activate();
                    return;
                }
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

        /// <summary>
        /// Returns the path of a settings text file, not a folder. For a display name N, it is
        /// Library/Preferences/N Settings.txt under the Personal folder on a Mac, and Adobe/N/N
        /// Settings.txt under ApplicationData elsewhere. Whether the file exists is not checked.
        /// </summary>
        public String GetSettingsDirectory()
        {
            // A path is built only while the application is running and its installed version is
            // known; anything else gives an empty string.
            switch (this.GetApplicationStatus())
            {
                case ClientApplicationStatus.Running when this.LatestInstalledVersion != null:
                    if (Helpers.IsMacintosh())
                    {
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
