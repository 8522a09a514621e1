namespace Zalbevan.ObsStudioPlugin
{
    using System;

    using Zalbevan.ObsStudioPlugin.Constants;
    using Zalbevan.ObsStudioPlugin.Utilities;

    /// <summary>
    /// OBS Studio: process "obs64" (on macOS "OBS", bundle "com.obsproject.obs-studio"); installed once it
    /// has written its settings.
    /// </summary>
    public class ObsStudioApplication : ClientApplication
    {
        protected override String GetProcessName() => Helpers.IsMacintosh() ? Constant.ObsStudioMacProcName : Constant.ObsStudioProcName;

        protected override String GetBundleName() => Constant.ObsStudioBundleName;

        public override ClientApplicationStatus GetApplicationStatus()
            => this.IsRunning() ? ClientApplicationStatus.Running : Utils.IsObsStudioInstalled() ? ClientApplicationStatus.Installed : ClientApplicationStatus.NotInstalled;
    }
}
