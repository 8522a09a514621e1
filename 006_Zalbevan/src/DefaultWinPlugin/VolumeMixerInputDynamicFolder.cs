/*
 * Binds the volume mixer folder to audio input by passing true.
 */
namespace Zalbevan.DefaultWinPlugin
{
    public class VolumeMixerInputDynamicFolder : VolumeMixerDynamicFolder
    {
        public VolumeMixerInputDynamicFolder() : base(true) { }
    }
}
