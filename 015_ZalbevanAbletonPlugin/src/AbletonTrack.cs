/*
 * Data contract for a track that holds its name and its type, with the type kept as a free string
 * rather than an enum.
 */
namespace Zalbevan.AbletonPlugin
{
    using System.Diagnostics;
    using System.Runtime.Serialization;

    [DataContract]
    [DebuggerDisplay("Track '{Name}' ({Type}) - '{Parameters?.Length}' parameters")]
    public class AbletonTrack
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }
    }
}
