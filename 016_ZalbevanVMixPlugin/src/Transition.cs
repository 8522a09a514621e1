/*
 * Maps one transition element of the state XML, read from three attributes: its number, effect
 * name and duration.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Xml.Serialization;

    public class Transition : IVMixListItem
    {

        [XmlAttribute(AttributeName = "number")]
        public Int32 Number { get; set; }

        [XmlAttribute(AttributeName = "effect")]
        public String Effect { get; set; }

        [XmlAttribute(AttributeName = "duration")]
        public Int32 Duration { get; set; }
    }
}
