// The namespace that VolumeMixerApplications names; it holds no types of its own.
namespace Zalbevan.DefaultWinPlugin.Internal
{
}
