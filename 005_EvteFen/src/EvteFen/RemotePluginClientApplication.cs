/*
 * An empty sealed subclass that adds nothing to ClientApplication.
 */
namespace EvteFen
{
    public sealed class RemotePluginClientApplication : ClientApplication {
    }
}
