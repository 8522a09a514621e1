/*
 * Bit flags describing a remote plugin's relation to an application, combinable with bitwise OR.
 */
namespace EvteFen
{
    using System;

    [Flags]
    public enum RemotePluginCapabilities
    {
        None = 0x00,

        HasApplication = 0x01,

        ActivatesApplication = 0x02,

        UsesApplicationApiOnly = 0x04,

        HasNoApplication = 0x08,
    }
}
