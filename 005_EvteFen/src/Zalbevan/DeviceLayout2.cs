using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Zalbevan
{
    /// <summary>
    /// Layout for device types from Ralvivio0 upward; holds touch pages keyed by page id instead of
    /// per-control items.
    /// </summary>
    [DebuggerDisplay("Device '{DeviceType}' Plugin '{PluginName}' Mode '{PluginModeName}' SubMode '{PluginSubModeName}'")]
    public class DeviceLayout2 : DeviceLayout
    {
        public DeviceLayout2(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName) :
            base(deviceType, pluginName, pluginModeName, pluginSubModeName)
        {
            // Device types below Ralvivio0 use DeviceLayout1, so the enum order decides which
            // layout class a device gets.
            if (deviceType < DeviceType.Ralvivio0)
            {
                throw new ArgumentOutOfRangeException(nameof(deviceType), "Must be Ralvivio0 or higher");
            }
        }

        /// <summary>
        /// Reads the count without taking the lock, unlike the other page accessors.
        /// </summary>
        public Int32 GetTouchPageCount() => this._touchPages.Count;

        /// <summary>
        /// Returns a copied array, so callers can iterate while pages are added or removed.
        /// </summary>
        public DeviceLayout2TouchPage[] GetTouchPages() => this._touchPages.Values.ToArray();

        public DeviceLayout2TouchPage AddTouchPage(String displayName, String iconId)
        {
            lock (this._touchPages)
            {
                // Ids run from touchpage01 to touchpage98; the first free number is reused, so
                // deleting touchpage02 makes the next page take that id again.
                for (Int32 pageNumber = 1; pageNumber < 99; pageNumber++)
                {
                    // D2 pads to two digits, e.g. 7 becomes "touchpage07", which keeps ids in a
                    // fixed format.
                    String pageId = String.Format("touchpage{0:D2}", pageNumber);

                    if (!this._touchPages.ContainsKey(pageId))
                    {
                        var touchPage = new DeviceLayout2TouchPage(pageId, displayName, iconId);
                        this._touchPages[pageId] = touchPage;
                        this.SaveToFile(); // Must save right away for pages, because server will queue layouts update notification
                        return touchPage;
                    }
                }

                // All 98 ids are taken: no page is added and nothing is saved.
                return null;
            }
        }

        public DeviceLayout2TouchPage GetTouchPage(String pageId)
        {
            lock (this._touchPages)
            {
                return this._touchPages.ContainsKey(pageId) ? this._touchPages[pageId] : null;
            }
        }

        /// <summary>
        /// An unknown page id returns null, but the layout is still saved.
        /// </summary>
        public DeviceLayout2TouchPage UpdateTouchPage(String pageId, String displayName, String iconId, String[] actionIds)
        {
            lock (this._touchPages)
            {
                DeviceLayout2TouchPage touchPage = this.GetTouchPage(pageId);
                touchPage?.Update(displayName, iconId, actionIds);
                this.SaveToFile(); // Must save right away for pages
                return touchPage;
            }
        }

        public void DeleteTouchPage(String pageId)
        {
            lock (this._touchPages)
            {
                // At least one page always stays: with a single page the call does nothing, even
                // for an unknown id.
                if (this._touchPages.Count < 2) // Cannot delete last page
                {
                    return;
                }

                if (this._touchPages.ContainsKey(pageId))
                {
                    this._touchPages.Remove(pageId);
                    this.SaveToFile(); // Must save right away for deleting pages,
                    // because next server call returning layouts will reflect pending changes
                }
            }
        }

        #region DeviceLayout implementation

        protected override void DoInitWithDefault(PluginMode pluginMode)
        {
            // A fresh Ralvivio0+ layout starts with one page named "Default" and no icon, which
            // also saves it right away.
            this.AddTouchPage("Default", null);
        }

        /// <summary>
        /// Touch pages do not follow plugin mode changes, so a loaded file is kept as is.
        /// </summary>
        protected override Boolean DoUpdate(PluginMode pluginMode)
        {
            // Nothing happening at the moment
            return false;
        }

        protected override void DoLoadFromFile(String fileName)
        {
            var serializer = new XmlSerializer(typeof(SerializableDictionary<String, DeviceLayout2TouchPage>));
            using var reader = new StreamReader(fileName);
            // Replaces the whole page set with the file contents; a partly read file leaves the
            // old set in place because the exception comes before the assignment.
            this._touchPages = (SerializableDictionary<String, DeviceLayout2TouchPage>)serializer.Deserialize(reader);
            reader.Close();
        }

        protected override void DoSaveToFile(String fileName)
        {
            var serializer = new XmlSerializer(typeof(SerializableDictionary<String, DeviceLayout2TouchPage>));
            using var writer = new StreamWriter(fileName);
            serializer.Serialize(writer, this._touchPages);
            writer.Close();
        }

        #endregion

        #region Private fields

        private SerializableDictionary<String, DeviceLayout2TouchPage> _touchPages = new SerializableDictionary<String, DeviceLayout2TouchPage>();

        #endregion
    }
}
