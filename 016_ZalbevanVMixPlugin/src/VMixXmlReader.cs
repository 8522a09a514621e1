/*
 * XML reader that normalizes the text of Boolean elements as they are read.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.IO;
    using System.Xml;

    public class VMixXmlReader : XmlTextReader
    {
        public VMixXmlReader(TextReader reader) : base(reader)
        {
        }

        public override String ReadElementString()
        {
            var str = base.ReadElementString();
            // Text that Boolean.TryParse accepts, case-insensitively, such as "True", is rewritten
            // as XmlConvert's lowercase "true". Anything else, including "1", passes through
            // unchanged.
            var result = Boolean.TryParse(str, out var value);
            if (result)
            {
                str = XmlConvert.ToString(value);
            }

            return str;
        }
    }
}
