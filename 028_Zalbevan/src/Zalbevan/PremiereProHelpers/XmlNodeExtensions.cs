/*
 * Reads a child element's text through SelectSingleNode. A missing child gives null text, false as
 * a boolean and 0 as a UInt32. A boolean is true only when the text passes EqualsNoCase against
 * "true", and unparsable numbers also give 0.
 */
using System;
using System.Xml;

namespace Zalbevan.PremiereProHelpers
{
    public static class XmlNodeExtensions
    {
        public static String GetChildText(this XmlNode xmlNode, String childTagName)
        {
            return xmlNode.SelectSingleNode(childTagName)?.InnerText;
        }

        public static Boolean GetChildBoolean(this XmlNode xmlNode, String childTagName)
        {
            var text = GetChildText(xmlNode, childTagName);
            if (text == null)
            {
                return false;
            }

            return text.EqualsNoCase("true");
        }

        public static UInt32 GetChildUInt32(this XmlNode xmlNode, String childTagName)
        {
            return UInt32.TryParse(GetChildText(xmlNode, childTagName), out var result) ? result : 0;
        }
    }
}
