/*
 * Describes Premiere Pro to the client-application base, and probes for its 2018 and 2019 releases
 * at construction.
 */
using System;

namespace Zalbevan
{
    public class PremiereProApplication : AdobeClientApplication2
    {
        public override String GetDisplayName() => "Adobe Premiere Pro CC";

        protected override String GetProcessName() => "Adobe Premiere Pro";

        protected override String[] GetBundleNames() => new[] { "com.adobe.PremierePro.CC12", "com.adobe.PremierePro.CC13" };

        public PremiereProApplication()
        {
            // Level 2 strips two folders from the registry path. The empty macOS marker means only
            // the bundle directory must exist.
            FindVersion("Premiere Pro", "2018", "12.0", 2, "Adobe Premiere Pro.exe", "");
            FindVersion("Premiere Pro", "2019", "13.0", 2, "Adobe Premiere Pro.exe", "");
        }
    }
}
