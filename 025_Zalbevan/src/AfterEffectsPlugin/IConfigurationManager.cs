using System;

namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// The plug-in's configuration files in its data folder (ConfigurationManager).
    /// </summary>
    public interface IConfigurationManager
    {
        /// <summary>
        /// Writes the port of the event server into "server.port".
        /// </summary>
        Int32 ServerPort { set; }

        void Init(String pluginDataDirectoryPath);

        void DeleteServerPortFile();
    }
}
