/*
 * Data contract for a clip, serialized under the member names "name" and "type".
 */
namespace Zalbevan.AbletonPlugin
{
    using System.Runtime.Serialization;

    [DataContract]
    public class AbletonClip
    {
        [DataMember(Name = "name")]
        public string Name;
        [DataMember(Name = "type")]
        public ClipType Type;
    }
}
