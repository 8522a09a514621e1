/*
 * Root object for deserializing the whole state document, which starts at a vmix element. Scalar
 * values are single child elements. Inputs, overlays and transitions are each a wrapper element
 * holding repeated input, overlay or transition children, which fill the lists in document order.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    [XmlRoot(ElementName = "vmix")]
    public class VMixAppState
    {
        [XmlElement(ElementName = "version")]
        public String Version { get; set; }

        [XmlElement(ElementName = "edition")]
        public String Edition { get; set; }

        [XmlArray(ElementName = "inputs")]
        [XmlArrayItem(ElementName = "input")]
        public List<Input> Inputs { get; set; }

        [XmlArray(ElementName = "overlays")]
        [XmlArrayItem(ElementName = "overlay")]
        public List<Overlay> Overlays { get; set; }

        [XmlElement(ElementName = "preview")]
        public Int32 Preview { get; set; }

        [XmlElement(ElementName = "active")]
        public Int32 Active { get; set; }

        /// <summary>
        /// XmlSerializer reads these Boolean elements and accepts only XML boolean text such as
        /// "true" or "1". When VMixXmlReader is the reader, it rewrites case variants like "True"
        /// into that form first.
        /// </summary>
        [XmlElement(ElementName = "fadeToBlack")]
        public Boolean FadeToBlack { get; set; }

        [XmlArray(ElementName = "transitions")]
        [XmlArrayItem(ElementName = "transition")]
        public List<Transition> Transitions { get; set; }

        [XmlElement(ElementName = "recording")]
        public Boolean Recording { get; set; }

        [XmlElement(ElementName = "external")]
        public Boolean External { get; set; }

        [XmlElement(ElementName = "streaming")]
        public Boolean Streaming { get; set; }

        [XmlElement(ElementName = "playList")]
        public Boolean PlayList { get; set; }

        [XmlElement(ElementName = "multiCorder")]
        public Boolean MultiCorder { get; set; }

        [XmlElement(ElementName = "fullscreen")]
        public Boolean Fullscreen { get; set; }

        [XmlElement(ElementName = "audio")]
        public Audio Audio { get; set; }
    }
}
