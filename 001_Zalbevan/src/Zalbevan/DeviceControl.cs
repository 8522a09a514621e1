namespace Zalbevan
{
    using System;

    /// <summary>
    /// One control of a device as a layout sees it: its code, the modifiers held with it and how it
    /// is used (button, encoder, ...). Compared by value, so it serves as a dictionary key; the
    /// parameterless constructor and settable properties let XmlSerializer write and read it.
    /// </summary>
    public class DeviceControl : IEquatable<DeviceControl>
    {
        /// <summary>
        /// The key under which a mode's layout scan counts the device's own controls.
        /// </summary>
        public static DeviceControl DeviceControls => new DeviceControl(DeviceControlCode.None, DeviceControlModifier.None, DeviceControlType.Button);

        private static readonly (DeviceControlModifier Flag, String Name)[] ModifierNames =
        {
            (DeviceControlModifier.Ctrl, "Ctrl"),
            (DeviceControlModifier.Shift, "Shift"),
            (DeviceControlModifier.alt, "Alt"),
            (DeviceControlModifier.Resolution, "Resolution"),
            (DeviceControlModifier.SecondaryControls, "SecondaryControls"),
            (DeviceControlModifier.TouchActionVariation, "TouchActionVariation"),
            (DeviceControlModifier.ActionParameter, "ActionParameter"),
        };

        public DeviceControl()
        {
        }

        /// <summary>
        /// A button.
        /// </summary>
        public DeviceControl(DeviceControlCode code, DeviceControlModifier modifiers)
            : this(code, modifiers, DeviceControlType.Button)
        {
        }

        public DeviceControl(DeviceControlCode code, DeviceControlModifier modifiers, DeviceControlType type)
        {
            this.Code = code;
            this.Modifiers = modifiers;
            this.ControlType = type;
        }

        public DeviceControlCode Code { get; set; }

        public DeviceControlModifier Modifiers { get; set; }

        public DeviceControlType ControlType { get; set; }

        /// <summary>
        /// The control for people: the modifiers held, then the code, e.g. "Ctrl+F5" or "Shift+Alt+n1".
        /// </summary>
        public String DisplayName
        {
            get
            {
                // Built from a table, not from the enum's ToString: with two zero names (None, none)
                // a flags enum names "none" in every non-zero value.
                var text = String.Empty;
                foreach (var (flag, name) in ModifierNames)
                {
                    if ((this.Modifiers & flag) == flag)
                    {
                        text += name + "+";
                    }
                }

                return text + this.Code.GetDisplayName();
            }
        }

        public Boolean Equals(DeviceControl other)
            => !(other is null)
            && (this.Code == other.Code)
            && (this.Modifiers == other.Modifiers)
            && (this.ControlType == other.ControlType);

        public override Boolean Equals(Object obj) => this.Equals(obj as DeviceControl);

        public override Int32 GetHashCode()
        {
            unchecked
            {
                var hash = (Int32)this.Code;
                hash = (hash * 397) ^ (Int32)this.Modifiers;
                hash = (hash * 397) ^ (Int32)this.ControlType;
                return hash;
            }
        }

        public static Boolean operator ==(DeviceControl left, DeviceControl right)
            => left is null ? right is null : left.Equals(right);

        public static Boolean operator !=(DeviceControl left, DeviceControl right) => !(left == right);
    }
}
