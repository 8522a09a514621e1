using System;
using System.IO;
using System.Linq;

namespace Zalbevan
{
    /// <summary>
    /// The layout of one device type for one plugin mode or sub-mode, kept in a file of its own named
    /// "&lt;device type&gt;_&lt;plugin&gt;_&lt;mode&gt;[_&lt;sub-mode&gt;].layout".
    /// </summary>
    public abstract class DeviceLayout
    {
        protected DeviceLayout(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName)
        {
            this.DeviceType = deviceType;
            this.PluginName = pluginName;
            this.PluginModeName = pluginModeName;
            this.PluginSubModeName = pluginSubModeName;
        }

        public DeviceType DeviceType { get; }

        public String PluginName { get; }

        public String PluginModeName { get; }

        public String PluginSubModeName { get; }

        public String CreateFileName()
            => String.Join("_", new[] { this.DeviceType.ToString(), this.PluginName, this.PluginModeName, this.PluginSubModeName }.Where(part => part != null)) + ".layout";

        public void SetFilePath(String directoryPath) => this._filePath = Path.Combine(directoryPath, this.CreateFileName());

        public Boolean IsSameAs(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName)
            => this.DeviceType == deviceType
               && StringExtensions.EqualsNoCase(this.PluginName, pluginName)
               && StringExtensions.EqualsNoCase(this.PluginModeName, pluginModeName)
               && StringExtensions.EqualsNoCase(this.PluginSubModeName, pluginSubModeName);

        public void InitWithDefault(PluginMode pluginMode) => this.DoInitWithDefault(pluginMode);

        /// <summary>
        /// Adds what the mode gained since the layout was saved, and saves it when something was added.
        /// </summary>
        public void Update(PluginMode pluginMode)
        {
            if (this.DoUpdate(pluginMode))
            {
                this.SaveToFile();
            }
        }

        public Boolean LoadFromFile() => this.LoadFromFile(this._filePath);

        /// <summary>
        /// False when the file is missing or cannot be read.
        /// </summary>
        public Boolean LoadFromFile(String filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                this.DoLoadFromFile(filePath);
                return true;
            }
            catch (Exception e)
            {
                Tracer.Warning("Cannot load layout from '" + filePath + "'", e);
                return false;
            }
        }

        public void SaveToFile() => this.SaveToFile(this._filePath);

        public void SaveToFile(String filePath)
        {
            try
            {
                this.DoSaveToFile(filePath);
            }
            catch (Exception e)
            {
                Tracer.Warning("Cannot save layout to '" + filePath + "'", e);
            }
        }

        protected abstract void DoInitWithDefault(PluginMode pluginMode);

        protected abstract Boolean DoUpdate(PluginMode pluginMode);

        protected abstract void DoLoadFromFile(String fileName);

        protected abstract void DoSaveToFile(String fileName);

        private String _filePath;
    }
}
