/*
 * Passes false to VolumeMixerDynamicPageBase; the input page passes true.
 */
namespace Zalbevan.DefaultWinPlugin
{
    public class VolumeMixerOutputDynamicPage : VolumeMixerDynamicPageBase
    {
        public VolumeMixerOutputDynamicPage() : base(false) { }
    }
}
