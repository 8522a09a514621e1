/*
 * Root of a "prop.map" XML document for XmlSerializer, holding its version attribute and one
 * nested property list.
 */
using System.Xml.Serialization;

namespace Zalbevan
{
    [XmlRoot(ElementName = "prop.map")]
    public class AvailablePlugins
    {
        [XmlElement(ElementName = "prop.list")]
        public PropList PropList { get; set; }
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }
    }
}
