/*
 * Data contracts for a clip's position, given by scene index and clip slot index, and for a device
 * chain, whose devices are AbletonDeviceProperties that may hold further chains.
 */
namespace Zalbevan.AbletonPlugin
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ClipInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "scene_index")]
        public int SceneIndex { get; set; }

        [DataMember(Name = "clip_slot_index")]
        public int ClipSlotIndex { get; set; }
    }

    [DataContract]
    public class DeviceChain
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "devices")]
        public AbletonDeviceProperties[] DevicesProperties { get; set; }
    }
}
