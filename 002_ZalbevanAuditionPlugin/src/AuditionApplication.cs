/*
 * Describes Adobe Audition to the base client application: the constructor passes "AUDT", and the
 * name overrides fall back to fixed Audition values when the base returns null.
 */
using System;

namespace Zalbevan.AuditionPlugin
{
    public class AuditionApplication : AdobeClientApplication
    {
        public override String GetDisplayName()
        {
            return "Adobe Audition CC";
        }

        protected override String GetProcessName()
        {
            return base.GetProcessName() ?? "Adobe Audition CC";
        }

        protected override String GetBundleName()
        {
            return base.GetBundleName() ?? "com.adobe.Audition";
        }

        public AuditionApplication()
            : base("AUDT")
        {
        }
    }
}
