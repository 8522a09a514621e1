/*
 * Holds the action name and parameter assigned to one control, serialized under the XML element
 * DeviceLayoutItem.
 */
using System;
using System.Xml.Serialization;

namespace Zalbevan
{
    [XmlRoot("DeviceLayoutItem")]
    public class DeviceLayout1Item : IEquatable<DeviceLayout1Item>
    {
        /// <summary>
        /// XmlSerializer uses this constructor to build items when a layout is read.
        /// </summary>
        public DeviceLayout1Item()
        {
        }

        public DeviceLayout1Item(String actionName, String actionParameter)
        {
            this.ActionName = actionName;
            this.ActionParameter = actionParameter;
        }

        public String ActionName { get; set; }

        public String ActionParameter { get; set; }

        #region IEquatable<DeviceLayoutItem> implementation

        /// <summary>
        /// Compares both strings without regard to case; a null other is never equal.
        /// </summary>
        public Boolean Equals(DeviceLayout1Item other) => other != null && StringExtensions.EqualsNoCase(this.ActionName, other.ActionName) && StringExtensions.EqualsNoCase(this.ActionParameter, other.ActionParameter);

        #endregion
    }
}
