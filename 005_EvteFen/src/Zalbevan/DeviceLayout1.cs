/*
 * Keeps one action per device control for device types below Ralvivio0, in a dictionary keyed by
 * control that is read from and written to an XML file. Defaults come from the plugin mode's
 * button and encoder layout items. A later update only adds controls the stored map lacks, and
 * SetItem writes each change to disk at once. Controls are matched by type, code and modifiers
 * through a private comparer, so separate DeviceControl instances with the same values reach the
 * same entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace Zalbevan
{
    /// <summary>
    /// Layout for device types below Ralvivio0, mapping each button or encoder control to one
    /// action.
    /// </summary>
    [DebuggerDisplay("Device '{DeviceType}' Plugin '{PluginName}' Mode '{PluginModeName}' SubMode '{PluginSubModeName}'")]
    public class DeviceLayout1 : DeviceLayout
    {
        /// <summary>
        /// Two controls are equal when type, code and modifiers all match, whatever their object
        /// identity.
        /// </summary>
        private class DeviceControlEqualityComparer : IEqualityComparer<DeviceControl>
        {
            public Boolean Equals(DeviceControl x, DeviceControl y)
            {
                return x.ControlType == y.ControlType
                    && x.Code == y.Code
                    && x.Modifiers == y.Modifiers;
            }

            public Int32 GetHashCode(DeviceControl obj)
            {
                // Every control hashes to 0, which keeps hashes consistent with Equals; each
                // lookup then falls back to Equals within a single bucket.
                return 0;
            }
        }

        public DeviceLayout1(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName) :
            base(deviceType, pluginName, pluginModeName, pluginSubModeName)
        {
            // Pairs with the opposite check in DeviceLayout2, so each device type fits exactly one
            // of the two layout classes.
            if (deviceType >= DeviceType.Ralvivio0)
            {
                throw new ArgumentOutOfRangeException(nameof(deviceType), "Must be lower than Ralvivio0");
            }
        }

        /// <summary>
        /// Visits entries in dictionary order; returning false from the callback stops the walk
        /// early.
        /// </summary>
        public void ForEachItem(Func<DeviceControl, DeviceLayout1Item, Boolean> action)
        {
            foreach (KeyValuePair<DeviceControl, DeviceLayout1Item> kvp in this._items)
            {
                if (!action(kvp.Key, kvp.Value))
                {
                    break;
                }
            }
        }

        public DeviceLayout1Item GetItem(DeviceControl deviceControl)
        {
            // An unassigned control yields null rather than throwing.
            if (!this._items.ContainsKey(deviceControl))
            {
                return null;
            }

            return this._items[deviceControl];
        }

        public void SetItem(DeviceControl deviceControl, DeviceLayout1Item layoutItem)
        {
            // A null item clears the control's assignment; removing a control that has none
            // changes nothing.
            if (layoutItem == null)
            {
                this._items.Remove(deviceControl);
            }
            else
            {
                this._items[deviceControl] = layoutItem;
            }

            // Both adding and clearing are written to disk straight away.
            this.SaveToFile();
        }

        #region DeviceLayout implementation

        protected override void DoInitWithDefault(PluginMode pluginMode)
        {
            // For each layout item of the given control type, every default control gets a fresh
            // item with that item's action; if two items list the same control, the later one
            // wins.
            void InitItems(DeviceControlType deviceControlType)
            {
                foreach (PluginModeLayoutItem layoutItem in pluginMode.GetLayoutItems(deviceControlType))
                {
                    foreach (DeviceControl deviceControl in layoutItem.DefaultControls)
                    {
                        this._items[deviceControl] = new DeviceLayout1Item(layoutItem.ActionName, layoutItem.ActionParameter);
                    }
                }
            }

            InitItems(DeviceControlType.Button);
            InitItems(DeviceControlType.Encoder);
        }

        protected override Boolean DoUpdate(PluginMode pluginMode)
        {
            Boolean wasUpdated = false;

            // Only adds controls missing from the map and never overwrites an existing assignment:
            // a file holding 5 buttons, against a mode with 6 default buttons, gains the sixth and
            // the method returns true.
            void UpdateActions(DeviceControlType deviceControlType)
            {
                foreach (PluginModeLayoutItem layoutItem in pluginMode.GetLayoutItems(deviceControlType))
                {
                    foreach (DeviceControl deviceControl in layoutItem.DefaultControls)
                    {
                        if (!this._items.ContainsKey(deviceControl))
                        {
                            this._items[deviceControl] = new DeviceLayout1Item(layoutItem.ActionName, layoutItem.ActionParameter);
                            wasUpdated = true;
                        }
                    }
                }
            }

            UpdateActions(DeviceControlType.Button);
            UpdateActions(DeviceControlType.Encoder);

            return wasUpdated;
        }

        protected override void DoLoadFromFile(String fileName)
        {
            var serializer = new XmlSerializer(typeof(SerializableDictionary<DeviceControl, DeviceLayout1Item>));
            using var reader = new StreamReader(fileName);
            // Replaces the whole map with the file's contents instead of merging into it.
            this._items = (SerializableDictionary<DeviceControl, DeviceLayout1Item>)serializer.Deserialize(reader);
            reader.Close();
        }

        protected override void DoSaveToFile(String fileName)
        {
            var serializer = new XmlSerializer(typeof(SerializableDictionary<DeviceControl, DeviceLayout1Item>));
            // StreamWriter truncates an existing file, so the file holds only the current map.
            using var writer = new StreamWriter(fileName);
            serializer.Serialize(writer, this._items);
            writer.Close();
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Built with the value comparer so that lookups match controls by their values.
        /// </summary>
        private SerializableDictionary<DeviceControl, DeviceLayout1Item> _items = new SerializableDictionary<DeviceControl, DeviceLayout1Item>(new DeviceControlEqualityComparer());

        #endregion
    }
}
