namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A mode of a plug-in (a module or tool of its application), with its sub-modes and the default
    /// layout items per control type.
    /// </summary>
    public class PluginMode
    {
        public String Name { get; }

        public String DisplayName { get; }

        public PluginMode[] SubModes { get; set; } = new PluginMode[0];

        /// <summary>
        /// False for modes whose layout always comes from the defaults.
        /// </summary>
        public Boolean IsCustomizable { get; set; } = true;

        public Boolean HasSubModes => this.SubModes.Length > 0;

        /// <summary>
        /// The only controls that may be customized; null for no such restriction.
        /// </summary>
        public DeviceControlCode[] CustomizableControls { get; set; }

        /// <summary>
        /// The controls that may not be customized; null for none.
        /// </summary>
        public DeviceControlCode[] NonCustomizableControls { get; set; }

        public DeviceControlCode[] GetCustomizableControls() => this.CustomizableControls;

        public DeviceControlCode[] GetNonCustomizableControls() => this.NonCustomizableControls;

        public PluginMode(String name, String displayName)
        {
            this.Name = name;
            this.DisplayName = displayName ?? name;
        }

        public PluginMode[] GetSubModes() => this.SubModes;

        public Boolean HasName(String name) => this.Name.EqualsNoCase(name);

        public PluginMode GetSubMode(String name) => this.SubModes.ByName(name);

        public PluginModeLayoutItem[] GetLayoutItems(DeviceControlType deviceControlType)
            => this._layoutItems.TryGetValue(deviceControlType, out var layoutItems) ? layoutItems.ToArray() : new PluginModeLayoutItem[0];

        public void AddLayoutItems(DeviceControlType deviceControlType, IEnumerable<PluginModeLayoutItem> layoutItems)
        {
            if (!this._layoutItems.TryGetValue(deviceControlType, out var items))
            {
                this._layoutItems[deviceControlType] = items = new List<PluginModeLayoutItem>();
            }

            items.AddRange(layoutItems);
        }

        private readonly Dictionary<DeviceControlType, List<PluginModeLayoutItem>> _layoutItems = new Dictionary<DeviceControlType, List<PluginModeLayoutItem>>();
    }
}
