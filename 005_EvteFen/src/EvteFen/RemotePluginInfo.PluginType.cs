using System;

namespace EvteFen
{
    public sealed partial class RemotePluginInfo
    {
        /// <summary>
        /// The only PluginType that PluginInfo.json may name.
        /// </summary>
        public static readonly String DeckPluginType = "Deck";
    }
}
