/*
 * Identifies the Lightroom 6 client to the ClientApplication base by its process and bundle names,
 * and logs the installed product version read from Lightroom.exe in the folder that
 * Lightroom6Helpers resolves.
 */
namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;

    public class Lightroom6Application : ClientApplication
    {
        protected override String GetProcessName() => "Lightroom";

        protected override String GetBundleName() => "com.adobe.Lightroom6";

        public void TraceApplicationVersion()
        {
            try
            {
                var lrExe = System.IO.Path.Combine(Lightroom6Helpers.GetApplicationDirectory(), "Lightroom.exe");
                // On Windows the helper returns an empty string when nothing was found, so the
                // combined path is just Lightroom.exe, relative to the working directory.
                if (File.Exists(lrExe))
                {
                    var info = FileVersionInfo.GetVersionInfo(lrExe);
                    Tracer.Trace($"Lightroom version '{info.ProductVersion}' is installed");
                }
                else
                    Tracer.Trace($"Lightroom is not installed");
            }
            catch (Exception ex)
            {
                // Any failure, including one from the registry lookup, is only logged, so callers
                // never see an exception.
                Tracer.Warning("Cannot trace application version", ex);
            }

        }
    }

}
