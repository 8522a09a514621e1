/*
 * Binds the volume mixer folder to audio output by passing false.
 */
namespace Zalbevan.DefaultWinPlugin
{
    public class VolumeMixerOutputDynamicFolder : VolumeMixerDynamicFolder
    {
        public VolumeMixerOutputDynamicFolder() : base(false) { }
    }
}
