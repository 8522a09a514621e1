namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;

    // This class implements the tracking of an external application, in this case Ableton Live

#if !(PLUGINAPI_VERSION_V7)
#endif

    public class AbletonClientApplication : ClientApplication
    {
        // This method returns the display name of the top level item

        public override String GetDisplayName() => "Ableton Live";

        // This method returns all process names associated with the ClientApplication

        protected override String[] GetProcessNames() =>
            new[]
            {
                "Ableton Live 12.0",
                "Ableton Live 12.0 Beta",
                "Ableton Live 12.1",
                "Ableton Live 12.1 Trial",
                "Ableton Live 12.1 Beta",
                "Ableton Live 11.3",
                "Ableton Live 11.3.13",        
                "Ableton Live 11.4",
                "Ableton Live 11.4 Beta",
                "Ableton Live 11.4 Trial",
            };

        // This method returns the application bundle names.
        protected override String[] GetBundleNames() => new[] { "AbletonBaseBundle" };

        public AbletonClientApplication()
                : base()
        {
        }

        // This method tells the host whether the application is installed


        public override ClientApplicationStatus GetApplicationStatus()
        {
            var allInstallDirectories = GetAllInstallDirectories();
            if (allInstallDirectories == null || allInstallDirectories.Count <= 0)
            {
                return ClientApplicationStatus.NotInstalled;
            }
            return ClientApplicationStatus.Installed;
        }

        static List<string> GetAllInstallDirectories()
        {
            switch (Helpers.IsWindows())
            {
                case true:
                    return AbletonHelpers.GetAllAbletonAppDirsForPC();
                default:
                    return AbletonHelpers.GetAllAbletonAppDirsForMac();
            }
        }

        // This method is used to get launch the application (if installed) when we activate an Application-defined function

        protected override String GetExecutablePath()
        {
            List<string> executablePaths = null;
            int executablePathCount;
            switch (Helpers.IsWindows())
            {
                case true:
                    var appDataRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    executablePaths = AbletonHelpers.GetAllAbletonAppDirsForPC();
                    executablePathCount = executablePaths.Count - 1;
                    break;

                default:
                    return "/Applications/Ableton Live 12 Suite.app";

            }
            while (executablePathCount >= 0)
            {
                var eP = executablePaths[executablePathCount];
                if (!string.IsNullOrEmpty(eP))
                {
                    var applicationName = Path.GetFileName(eP);
                    var executablePath = Path.Combine(eP, "Program", "Ableton " + applicationName + ".exe");
                    if (File.Exists(executablePath))
                    {
                        return executablePath;
                    }
                }
                executablePathCount--;
            }
            return null;
        }
    }
}
