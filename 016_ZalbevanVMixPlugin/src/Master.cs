/*
 * Master bus element: the shared Bus attributes plus a headphones volume attribute.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Xml.Serialization;

    public class Master : Bus
    {
        [XmlAttribute(AttributeName = "headphonesVolume")]
        public Double HeadphonesVolume { get; set; }
    }
}
