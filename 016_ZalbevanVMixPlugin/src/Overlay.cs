/*
 * Maps an overlay element: its number comes from the attribute and the input number from the
 * element's text content.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Xml.Serialization;

    public class Overlay : IVMixListItem
    {

        [XmlAttribute(AttributeName = "number")]
        public Int32 Number { get; set; }

        [XmlText]
        public Int32 InputNumber;
    }
}
