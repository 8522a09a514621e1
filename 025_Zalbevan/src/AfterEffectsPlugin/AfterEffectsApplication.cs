/*
 * Describes After Effects to the client framework through ClientApplication overrides: the display
 * name, the process name AfterFX and the macOS bundle ID com.adobe.AfterEffects.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Zalbevan.AfterEffectsPlugin;

namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// This class implements the client application for AfterEffects.
    /// </summary>
    public class AfterEffectsApplication : ClientApplication
    {
        public override string GetDisplayName() => "Adobe After Effects CC";

        protected override String GetProcessName() => "AfterFX";

        protected override String[] GetBundleNames() => new[] { "com.adobe.AfterEffects" };
    }
}
