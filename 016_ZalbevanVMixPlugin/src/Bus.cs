/*
 * Maps one audio bus element's attributes: volume, mute state and two meter readings.
 */
namespace Zalbevan.VMixPlugin
{

    using System;
    using System.Xml;
    using System.Xml.Serialization;

    public class Bus
    {

        [XmlAttribute(AttributeName = "volume")]
        public Double Volume { get; set; }

        /// <summary>
        /// Muted is kept out of the XML and carried by MutedAsString. That property writes
        /// lowercase "true"/"false" through XmlConvert and reads with Boolean.Parse, which ignores
        /// case, so "True" is accepted but text such as "1" throws FormatException.
        /// </summary>
        [XmlIgnore]
        public Boolean Muted { get; set; }

        [XmlAttribute(AttributeName = "muted")]
        public String MutedAsString
        {
            get => XmlConvert.ToString(this.Muted);
            set => this.Muted = Boolean.Parse(value);
        }

        [XmlAttribute(AttributeName = "meterF1")]
        public Int32 MeterF1 { get; set; }

        [XmlAttribute(AttributeName = "meterF2")]
        public Int32 MeterF2 { get; set; }
    }
}
