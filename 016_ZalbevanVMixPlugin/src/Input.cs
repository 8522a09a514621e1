/*
 * Maps one input element of the state XML, with all of its values held in attributes of that
 * element. Each Boolean and the bus routing are exposed twice: an ignored typed property for code,
 * and a string property bound to the attribute. The string property converts on every get and set,
 * so the serializer only ever sees text.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;

    public class Input : IVMixListItem
    {
        /// <summary>
        /// Key is what the PTZ folder sends as Input= and what the volume folder uses as its lookup
        /// key.
        /// </summary>
        [XmlAttribute(AttributeName = "key")]
        public String Key { get; set; }

        [XmlAttribute(AttributeName = "number")]
        public Int32 Number { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public String Type { get; set; }

        [XmlAttribute(AttributeName = "title")]
        public String Title { get; set; }

        [XmlAttribute(AttributeName = "shortTitle")]
        public String ShortTitle { get; set; }

        [XmlAttribute(AttributeName = "state")]
        public InputState State { get; set; }

        [XmlAttribute(AttributeName = "position")]
        public Int32 Position { get; set; }

        [XmlAttribute(AttributeName = "duration")]
        public Int32 Duration { get; set; }

        /// <summary>
        /// Same pattern as Muted and Solo: XmlConvert writes lowercase "true"/"false", and
        /// Boolean.Parse reads case-insensitively and throws FormatException on other text such as
        /// "1".
        /// </summary>
        [XmlIgnore]
        public Boolean Loop { get; set; }

        [XmlAttribute(AttributeName = "loop")]
        public String LoopAsString
        {
            get
            {
                return XmlConvert.ToString(this.Loop);
            }
            set
            {
                this.Loop = Boolean.Parse(value);
            }
        }

        [XmlIgnore]
        public Boolean Muted { get; set; }

        [XmlAttribute(AttributeName = "muted")]
        public String MutedAsString
        {
            get => XmlConvert.ToString(this.Muted);
            set => this.Muted = Boolean.Parse(value);
        }

        [XmlAttribute(AttributeName = "volume")]
        public Double Volume { get; set; }

        [XmlAttribute(AttributeName = "balance")]
        public Double Balance { get; set; }

        [XmlIgnore]
        public Boolean Solo { get; set; }

        [XmlAttribute(AttributeName = "solo")]
        public String SoloAsString
        {
            get
            {
                return XmlConvert.ToString(this.Solo);
            }
            set
            {
                this.Solo = Boolean.Parse(value);
            }
        }

        [XmlIgnore]
        public AudioBusses AudioBusses { get; set; }

        /// <summary>
        /// Reads through the explicit AudioBusses cast, so "M,A" sets master and bus A. On write, a
        /// null AudioBusses yields null, and the serializer leaves that attribute out.
        /// </summary>
        [XmlAttribute(AttributeName = "audiobusses")]
        public String AudioBussesAsString
        {
            get => this.AudioBusses?.ToString();
            set => this.AudioBusses = (AudioBusses)value;
        }

        [XmlAttribute(AttributeName = "meterF1")]
        public Double MeterF1 { get; set; }

        [XmlAttribute(AttributeName = "meterF2")]
        public Double MeterF2 { get; set; }
    }
}
