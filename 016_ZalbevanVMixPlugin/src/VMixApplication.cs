/*
 * Identifies the host application to the base class by the process name vMix64, with an empty
 * bundle name.
 */
namespace Zalbevan.VMixPlugin
{
    using System;

    public class VMixApplication : ClientApplication
    {
        protected override String GetProcessName() => "vMix64";
        protected override String GetBundleName() => "";
    }
}
