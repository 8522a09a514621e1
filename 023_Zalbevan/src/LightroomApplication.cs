/*
 * Supplies the base ClientApplication with a process name and a bundle identifier, and writes the
 * installed Lightroom version to the trace log by reading the file version resource of
 * Lightroom.exe in the folder that LightroomHelpers resolves.
 */
using System;
using System.IO;
using System.Diagnostics;


namespace Zalbevan
{
    // ************************
    // LightroomApplication
    // ************************
    public class LightroomApplication : ClientApplication
    {
        protected override String GetProcessName()
        {
            return "Lightroom";
        }

        protected override String GetBundleName()
        {
            return "com.adobe.LightroomClassicCC7";
        }

        /// <summary>
        /// Any exception, including one from the folder lookup, is traced as a warning rather than
        /// thrown, so calling this never interrupts the caller.
        /// </summary>
        public void TraceApplicationVersion()
        {
            try
            {
                var path = Path.Combine(LightroomHelpers.GetApplicationDirectory(), "Lightroom.exe");

                if (File.Exists(path))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(path);
                    Tracer.Trace($"Lightroom version '{versionInfo.ProductVersion}' is installed");
                }
                else
                {
                    Tracer.Trace("Lightroom is not installed");
                }
            }
            catch (Exception e)
            {
                Tracer.Warning("Cannot trace application version", e);
            }
        }
    }
}
