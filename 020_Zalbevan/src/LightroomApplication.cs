/*
 * Reports the installed and active Lightroom versions, and supplies the process name and bundle
 * identifier that the base class asks for. Each version getter first tries, on Windows only, to
 * read the product version resource of a file in the Lightroom application directory. Otherwise it
 * falls back to the base class's LatestInstalledVersion. Any exception while finding or reading
 * the file is logged as a warning and leads to the same fallback.
 */
namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Application class for Lightroom.
    /// </summary>
    public class LightroomApplication : AdobeClientApplication
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LightroomApplication" /> class.
        /// </summary>
        public LightroomApplication()
            : base(@"Adobe Lightroom (Classic)")
        {
        }

        /// <summary>
        /// Returns the fixed process name the base class uses for this application.
        /// </summary>
        protected override String GetProcessName()
        {
            return "Lightroom";
        }

        /// <summary>
        /// Returns the fixed bundle identifier the base class uses for this application.
        /// </summary>
        protected override String GetBundleName()
        {
            return "com.adobe.LightroomClassicCC7";
        }

        /// <summary>
        /// Gets the installed application version.
        /// </summary>
        /// <returns>Application version.</returns>
        public String GetInstalledApplicationVersion()
        {
            // On any other platform the file check is skipped and only the fallback at the end
            // runs.
            if (Helpers.IsWindows())
            {
                try
                {
                    String applicationDir = LightroomHelpers.GetApplicationDirectory();
                    String versionFile = Path.Combine(applicationDir, @"version.txt");
                    if (File.Exists(versionFile))
                    {
                        // ProductVersion comes from the file's version resource and can be null,
                        // in which case the installed-version record is used instead.
                        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(versionFile);
                        Tracer.Trace(@"[LightroomApplication] GetInstalledApplicationVersion. File version: " + versionInfo.ProductVersion + ".");
                        // A null or empty ProductVersion falls through to the same fallback as a
                        // missing file.
                        if (!String.IsNullOrEmpty(versionInfo.ProductVersion))
                        {
                            return versionInfo.ProductVersion;
                        }
                    }

                    // This is also logged when the file exists but has no product version, because
                    // that case falls through to here.
                    Tracer.Trace(@"[LightroomApplication] GetInstalledApplicationVersion. No version file.");
                }
                catch (Exception ex)
                {
                    Tracer.Warning(@"[LightroomApplication] GetInstalledApplicationVersion. Exception occurred: ", ex);
                }
            }

            // Because of the null-conditional access, this is null when LatestInstalledVersion is
            // null, so callers must accept a null result.
            String nVersion = this.LatestInstalledVersion?.BuildVersion;
            Tracer.Trace(@"[LightroomApplication] GetInstalledApplicationVersion, registry reading. nVersion: " + nVersion + ".");
            return nVersion;
        }

        /// <summary>
        /// Gets the active application version.
        /// </summary>
        /// <returns>Application version.</returns>
        public String GetActiveApplicationVersion()
        {
            if (Helpers.IsWindows())
            {
                try
                {
                    String applicationDir = LightroomHelpers.GetApplicationDirectory();
                    String versionFile = Path.Combine(applicationDir, @"version.dat");
                    // Reads version.dat here, while the installed-version getter reads
                    // version.txt.
                    if (File.Exists(versionFile))
                    {
                        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(versionFile);
                        Tracer.Trace(@"[LightroomApplication] GetActiveApplicationVersion. File version: " + versionInfo.ProductVersion + ".");
                        // Unlike the installed-version getter, this returns ProductVersion exactly
                        // as read, even when it is null or empty, with no fallback.
                        return versionInfo.ProductVersion;
                    }

                    Tracer.Trace(@"[LightroomApplication] GetActiveApplicationVersion. No version file.");
                }
                catch (Exception ex)
                {
                    Tracer.Warning(@"[LightroomApplication] GetActiveApplicationVersion. Exception occurred: ", ex);
                }
            }

            String nVersion = this.LatestInstalledVersion?.BuildVersion;
            Tracer.Trace(@"[LightroomApplication] GetActiveApplicationVersion, registry reading. nVersion: '" + nVersion + "'.");
            return nVersion;
        }
    }
}
