/*
 * XmlSerializer models for a recursive property tree. A prop.list holds prop.pair entries, each
 * with a key plus optional values: a ustring, a nested prop.list, or an int. Nesting continues
 * through PropPair.PropList to any depth.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zalbevan
{
    [XmlRoot(ElementName = "prop.pair")]
    public class PropPair
    {
        [XmlElement(ElementName = "key")]
        public string Key { get; set; }
        [XmlElement(ElementName = "ustring")]
        public string Ustring { get; set; }
        /// <summary>
        /// Lets a pair contain a whole sub-list, which is what makes the tree recursive.
        /// </summary>
        [XmlElement(ElementName = "prop.list")]
        public PropList PropList { get; set; }
        [XmlElement(ElementName = "int")]
        public Int Int { get; set; }
    }

    [XmlRoot(ElementName = "prop.list")]
    public class PropList
    {
        /// <summary>
        /// Repeated prop.pair elements appear directly under prop.list with no wrapper element, and
        /// are collected in document order.
        /// </summary>
        [XmlElement(ElementName = "prop.pair")]
        public List<PropPair> PluginList { get; set; }
    }

    [XmlRoot(ElementName = "int")]
    public class Int
    {
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
        [XmlAttribute(AttributeName = "size")]
        public string Size { get; set; }
        /// <summary>
        /// The element text and the type and size attributes stay unparsed strings; any numeric
        /// conversion is up to the caller.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }
}
