/*
 * Keeps the listener's port in a server.port file inside the plugin data directory. Init must run
 * first to set the file path. The ServerPort setter rewrites the file, DeleteServerPortFile
 * removes it, and both log errors instead of throwing.
 */
using System;
using System.IO;

namespace Zalbevan.AfterEffectsPlugin
{
    /// <summary>
    /// This class works with plugin configuration file.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager
    {
        private String _pluginDataDirectoryPath;
        private String _serverPortFilePath;

        /// <summary>
        /// Write-only: setting it deletes any old file and writes the port as a single text line,
        /// e.g. 52341 followed by a newline.
        /// </summary>
        public Int32 ServerPort
        {
            set
            {
                var filePath = _serverPortFilePath;

                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        Tracer.Trace($"File with server port was deleted");
                    }

                    Tracer.Trace($"Creating new file with server port...");
                    using (var sw = new StreamWriter(filePath))
                    {
                        sw.WriteLine(value);
                    }
                    Tracer.Trace($"File with server port was created and saved");
                }
                catch (Exception e)
                {
                    Tracer.Error($"Can't create server port file", e);
                }
            }
        }

        public void Init(String pluginDataDirectoryPath)
        {
            _pluginDataDirectoryPath = pluginDataDirectoryPath;
            // Must be called before the other members, because until then the file path is null.
            _serverPortFilePath = Path.Combine(_pluginDataDirectoryPath, "server.port");
        }

        /// <summary>
        /// Remove configuration file
        /// </summary>
        public void DeleteServerPortFile()
        {
            try
            {
                // A missing file is not an error, so repeated calls are harmless.
                if (File.Exists(_serverPortFilePath))
                {
                    File.Delete(_serverPortFilePath);
                    Tracer.Trace($"File with server port was deleted");
                }
            }
            catch (Exception e)
            {
                Tracer.Error("Error deleting server port file", e);
            }
        }
    }
}
