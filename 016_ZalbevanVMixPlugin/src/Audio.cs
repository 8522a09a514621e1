/*
 * Maps the audio section of the state XML: a master element and seven bus elements, busA to busG,
 * each read into its own property. An absent element leaves its property null.
 */
namespace Zalbevan.VMixPlugin
{
    using System.Xml.Serialization;

    public class Audio
    {
        [XmlElement(ElementName = "master")]
        public Master Master { get; set; }

        /// <summary>
        /// BusA to BusG share the Bus shape; only Master adds a headphones volume.
        /// </summary>
        [XmlElement(ElementName = "busA")]
        public Bus BusA { get; set; }

        [XmlElement(ElementName = "busB")]
        public Bus BusB { get; set; }

        [XmlElement(ElementName = "busC")]
        public Bus BusC { get; set; }

        [XmlElement(ElementName = "busD")]
        public Bus BusD { get; set; }

        [XmlElement(ElementName = "busE")]
        public Bus BusE { get; set; }

        [XmlElement(ElementName = "busF")]
        public Bus BusF { get; set; }

        [XmlElement(ElementName = "busG")]
        public Bus BusG { get; set; }
    }
}
