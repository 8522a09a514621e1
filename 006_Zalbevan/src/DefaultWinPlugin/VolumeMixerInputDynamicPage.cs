/*
 * Passes true to VolumeMixerDynamicPageBase; the output page passes false.
 */
namespace Zalbevan.DefaultWinPlugin
{
    public class VolumeMixerInputDynamicPage : VolumeMixerDynamicPageBase
    {
        public VolumeMixerInputDynamicPage() : base(true) { }
    }
}
