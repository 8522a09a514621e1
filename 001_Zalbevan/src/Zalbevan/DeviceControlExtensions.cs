namespace Zalbevan
{
    using System;
    using System.Linq;

    /// <summary>
    /// Device control codes and modifiers by name, as the REST queries give them.
    /// </summary>
    public static class DeviceControlExtensions
    {
        /// <summary>
        /// Stands for "any modifiers": every modifier bit set.
        /// </summary>
        public const DeviceControlModifier AllModifiers = (DeviceControlModifier)(-1);

        /// <summary>
        /// The control code of that name, ignoring case; None when there is none.
        /// </summary>
        public static DeviceControlCode GetDeviceControlCode(this String name)
            => Enum.TryParse(name, true, out DeviceControlCode code) ? code : DeviceControlCode.None;

        /// <summary>
        /// Modifier names separated by commas, ignoring case; throws on an unknown name.
        /// </summary>
        public static DeviceControlModifier GetDeviceControlModifiers(this String names)
            => (DeviceControlModifier)Enum.Parse(typeof(DeviceControlModifier), names, true);

        /// <summary>
        /// True for None and for the buttons that the device type has for the secondary function.
        /// </summary>
        public static Boolean IsDeviceControl(this DeviceControlCode code, DeviceType deviceType)
            => code == DeviceControlCode.None
               || (deviceType == DeviceType.Zalbevan1 ? Zalbevan1Buttons : RalvivioButtons).Contains(code);

        private static readonly DeviceControlCode[] Zalbevan1Buttons = { DeviceControlCode.DialDown, DeviceControlCode.Fn1, DeviceControlCode.Fn2 };

        private static readonly DeviceControlCode[] RalvivioButtons = { DeviceControlCode.Button7, DeviceControlCode.Button8, DeviceControlCode.Button9, DeviceControlCode.Button10 };
    }
}
