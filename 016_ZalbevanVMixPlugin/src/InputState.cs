/*
 * Maps the Paused and Running input states to their XML element values.
 */
namespace Zalbevan.VMixPlugin
{
    using System.Xml.Serialization;

    public enum InputState
    {
        [XmlEnum(Name = "Paused")]
        Paused,
        [XmlEnum(Name = "Running")]
        Running
    }
}
