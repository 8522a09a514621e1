namespace Zalbevan.DefaultWinPlugin
{
    using System;

    /// <summary>
    /// Base of the mixer pages: the mixer folder's buttons and dials for the input or the output side.
    /// </summary>
    public abstract class VolumeMixerDynamicPageBase : VolumeMixerDynamicFolder
    {
        protected VolumeMixerDynamicPageBase(Boolean isInput)
            : base(isInput)
        {
        }
    }
}
