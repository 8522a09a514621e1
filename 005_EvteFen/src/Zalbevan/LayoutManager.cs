/*
 * Builds and holds one in-memory layout per device type for each plugin mode or sub mode, backed
 * by files in a Layouts folder under local application data. Load rebuilds the whole list, reading
 * a file for customizable modes and falling back to defaults; both Reset overloads delete files
 * and then call Load. Profiles are zip archives of layout files: export saves the chosen layouts
 * into a temporary Layouts folder and zips it, and import unpacks an archive and reads matching
 * files into existing layouts before saving them. Lookups and action edits go through
 * GetDeviceLayout, and LayoutsChanged tells listeners when layouts were reloaded or changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Zalbevan
{
    public class LayoutManager
    {
        /// <summary>
        /// Raised after Load, after an import that read at least one layout, and after
        /// SetActionForControl changes a button or encoder layout.
        /// </summary>
        public event EventHandler<EventArgs> LayoutsChanged;

        public LayoutManager(PluginManager pluginManager)
        {
            this._pluginManager = pluginManager;
            // All layout files of all plugins share this one folder.
            this._layoutDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "Layouts");
        }

        /// <summary>
        /// A failure to create the folder is only logged, so later reads and writes in it may still
        /// fail.
        /// </summary>
        private void EnsureLayoutDirectoryExists()
        {
            if (!Directory.Exists(this._layoutDirectoryPath))
            {
                try
                {
                    Tracer.Trace("Creating '" + this._layoutDirectoryPath + "'");
                    Directory.CreateDirectory(this._layoutDirectoryPath);
                }
                catch (Exception e) // May fail if admin
                {
                    Tracer.Warning("Cannot create directory '" + this._layoutDirectoryPath + "'", e);
                }
            }
        }

        /// <summary>
        /// Reset all layouts
        /// </summary>
        public void Reset()
        {
            Tracer.Trace("Resetting all plugin layouts");
            this.EnsureLayoutDirectoryExists();
            var layoutDirectoryInfo = new DirectoryInfo(this._layoutDirectoryPath);
            Tracer.Trace("Cleaning '" + layoutDirectoryInfo.FullName + "'");

            // Only files directly in the folder are deleted; subfolders are left alone.
            foreach (FileInfo file in layoutDirectoryInfo.EnumerateFiles())
            {
                try
                {
                    Tracer.Trace("Deleting '" + file.FullName + "'");
                    // A file that cannot be deleted is logged and skipped, and Load then reads it
                    // again as usual.
                    file.Delete();
                }
                catch (Exception e)
                {
                    Tracer.Warning("Cannot delete file", e);
                }
            }

            Tracer.Trace("Reset done, reloading layouts");
            // With the files gone, each customizable mode falls back to its default layout.
            this.Load();
        }

        /// <summary>
        /// Reset layouts for a given plugin only
        /// </summary>
        public void Reset(String pluginName)
        {
            Tracer.Trace("Resetting '" + pluginName + "' plugin layouts");
            this.EnsureLayoutDirectoryExists();

            // Walks the layouts currently in memory, so only files for known modes of the plugin
            // are removed; the plugin name is matched without regard to case.
            foreach (DeviceLayout deviceLayout in this._deviceLayouts)
            {
                if (StringExtensions.EqualsNoCase(deviceLayout.PluginName, pluginName))
                {
                    String filePath = Path.Combine(this._layoutDirectoryPath, deviceLayout.CreateFileName());
                    Tracer.Trace("Deleting '" + filePath + "'");

                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception e)
                        {
                            Tracer.Warning("Cannot delete file", e);
                        }
                    }
                }
            }

            Tracer.Trace("Reset done, reloading layouts");
            this.Load();
        }

        /// <summary>
        /// Load layouts for all plugins and all device types
        /// </summary>
        public void Load()
        {
            Tracer.Trace("Started layout loading");

            // Locks the same list that GetDeviceLayout locks, so lookups wait until the rebuild is
            // complete.
            lock (this._deviceLayouts)
            {
                this.EnsureLayoutDirectoryExists();
                Tracer.Trace("Loading layouts from '" + this._layoutDirectoryPath + "'");
                // Starts from an empty list, so layouts of plugins or modes that no longer exist
                // are dropped.
                this._deviceLayouts.Clear();
                IEnumerable<DeviceType> deviceTypes = Enum.GetValues(typeof(DeviceType)).Cast<DeviceType>();

                // Adds one layout per device type for a mode or sub mode pair: a plugin with one
                // plain mode and one mode with 3 sub modes yields 4 pairs, each times the number
                // of non-Unknown device types.
                void ForEachDeviceType(Plugin plugin, PluginMode pluginMode, PluginMode pluginSubMode)
                {
                    foreach (DeviceType deviceType in deviceTypes)
                    {
                        if (deviceType == DeviceType.Unknown)
                        {
                            continue;
                        }

                        // The sub mode, when given, decides whether the layout may be customized
                        // and supplies its defaults.
                        PluginMode customizableMode = pluginSubMode == null ? pluginMode : pluginSubMode;
                        DeviceLayout deviceLayout;

                        // Same split as in the layout constructors: below Ralvivio0 uses
                        // DeviceLayout1, otherwise DeviceLayout2.
                        if (deviceType < DeviceType.Ralvivio0)
                        {
                            deviceLayout = new DeviceLayout1(deviceType, plugin.Name, pluginMode.Name, pluginSubMode?.Name);
                        }
                        else
                        {
                            deviceLayout = new DeviceLayout2(deviceType, plugin.Name, pluginMode.Name, pluginSubMode?.Name);
                        }

                        deviceLayout.SetFilePath(this._layoutDirectoryPath);
                        Boolean wasLoaded = false;

                        // Non-customizable modes never read a file and always get their default
                        // layout.
                        if (customizableMode.IsCustomizable)
                        {
                            if (deviceLayout.LoadFromFile())
                            {
                                // Update runs only on a layout read from its file; a default
                                // layout skips it.
                                deviceLayout.Update(customizableMode);
                                wasLoaded = true;
                            }
                            else
                            {
                                Tracer.Trace("Layout file not found or damaged");
                            }
                        }

                        if (!wasLoaded)
                        {
                            Tracer.Trace("Loading default layout");
                            // Also reached when the file is missing or could not be read.
                            deviceLayout.InitWithDefault(customizableMode);
                        }

                        this._deviceLayouts.Add(deviceLayout);
                    }
                }

                foreach (Plugin plugin in this._pluginManager.Plugins)
                {
                    foreach (PluginMode pluginMode in plugin.Modes)
                    {
                        if (!pluginMode.HasSubModes)
                        {
                            ForEachDeviceType(plugin, pluginMode, null);
                        }
                        else
                        {
                            foreach (PluginMode pluginSubMode in pluginMode.GetSubModes())
                            {
                                ForEachDeviceType(plugin, pluginMode, pluginSubMode);
                            }
                        }
                    }
                }

                // Fired while the lock is still held; a handler on the same thread can call
                // GetDeviceLayout, because the lock is reentrant.
                this.LayoutsChanged?.Invoke(this, new EventArgs());
            }

            Tracer.Trace("Finished layout loading");
        }

        /// <summary>
        /// Save layouts on disk
        /// </summary>
        public Int32 ExportProfile(String profilesFilePath, DeviceType deviceType, String[] pluginNames)
        {
            // An empty plugin list is rejected before anything is written.
            if (pluginNames.Length == 0)
            {
                throw new ArgumentException("No plugins defined");
            }

            try
            {
                Int32 count = 0;

                // The temporary folder is disposed when the method ends, on success or on error.
                using var tempDir = new TemporaryDirectory();

                String layoutPath = tempDir.MakeFilePath("Layouts");
                Directory.CreateDirectory(layoutPath);

                foreach (String pluginName in pluginNames)
                {
                    // Plugin names are matched without regard to case, and only layouts of the
                    // given device type are taken.
                    IEnumerable<DeviceLayout> layouts = this._deviceLayouts.Where(l => l.DeviceType == deviceType && StringExtensions.EqualsNoCase(l.PluginName, pluginName));

                    foreach (DeviceLayout layout in layouts)
                    {
                        String fileName = layout.CreateFileName();
                        String path = Path.Combine(layoutPath, fileName);
                        // Writes a copy into the temporary folder, named as CreateFileName
                        // returns, so ParseLayoutFileName can read the name back on import.
                        layout.SaveToFile(path);
                        count += 1;
                    }
                }

                // ZipFile.CreateFromDirectory throws when the target exists, so an old profile is
                // removed first.
                if (File.Exists(profilesFilePath))
                {
                    File.Delete(profilesFilePath);
                }

                // Including the base folder puts every entry under "Layouts/", which is the folder
                // EnumProfileLayouts reads after extracting.
                ZipFile.CreateFromDirectory(layoutPath, profilesFilePath, CompressionLevel.Fastest, true);

                return count;
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot export profile", e);
                throw;
            }
        }

        /// <summary>
        /// Splits the name without its extension at '_': part 0 gives the device type, part 1 the
        /// plugin, part 2 the mode, and any further parts are joined again with '_' as the sub
        /// mode. "Dev_Plug_Mode_Sub_A.layout" gives plugin "Plug", mode "Mode" and sub mode
        /// "Sub_A", while "Dev_Plug_Mode" gives a null sub mode; a name with fewer than three parts
        /// throws.
        /// </summary>
        public static (DeviceType DeviceType, String PluginName, String ModeName, String SubModeName) ParseLayoutFileName(String layoutFileName)
        {
            String[] parts = Path.GetFileNameWithoutExtension(layoutFileName).SplitCsv('_');
            DeviceType deviceType = parts[0].GetDeviceType();
            String pluginName = parts[1];
            String modeName = parts[2];
            String subModeName = parts.Length > 3 ? String.Join("_", parts, 3, (parts.Length - 3)) : null;
            return (deviceType, pluginName, modeName, subModeName);
        }

        /// <summary>
        /// Extracts the whole archive into a temporary folder and calls the action for each
        /// "*.layout" file found directly in its Layouts folder; errors are logged and thrown
        /// again.
        /// </summary>
        private void EnumProfileLayouts(String profilesFilePath, Action<FileInfo, DeviceType, String, String, String> action)
        {
            try
            {
                using var tempDir = new TemporaryDirectory();

                ZipFile.ExtractToDirectory(profilesFilePath, tempDir.DirectoryPath);
                var layoutDirectoryInfo = new DirectoryInfo(tempDir.MakeFilePath("Layouts"));

                foreach (FileInfo layoutFileInfo in layoutDirectoryInfo.GetFiles("*.layout"))
                {
                    var (deviceType, pluginName, modeName, subModeName) = ParseLayoutFileName(layoutFileInfo.Name);
                    action(layoutFileInfo, deviceType, pluginName, modeName, subModeName);
                }
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot enum profile", e);
                throw;
            }
        }

        /// <summary>
        /// Get plugins defined for a given device type, filtered by device type
        /// </summary>
        public String[] GetProfilePlugins(String profilesFilePath, DeviceType deviceTypeToImport)
        {
            try
            {
                var pluginsNames = new List<String>();

                // Collects each plugin name once, in the order first seen, using exact string
                // matching.
                this.EnumProfileLayouts(profilesFilePath, (deviceLayoutFileInfo, deviceType, pluginName, __, ___) =>
                {
                    if (deviceType == deviceTypeToImport && !pluginsNames.Contains(pluginName))
                    {
                        pluginsNames.Add(pluginName);
                    }
                });

                return pluginsNames.ToArray();
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot get profile info", e);
                throw;
            }
        }

        /// <summary>
        /// Import profile, i.e. load and save selected layouts.
        /// Filtered by device types and plugins.
        /// </summary>
        public Int32 ImportProfile(String profilesFilePath, DeviceType deviceTypeToImport, String[] pluginNamesToImport)
        {
            try
            {
                Int32 count = 0;

                this.EnumProfileLayouts(profilesFilePath, (deviceLayoutFileInfo, deviceType, pluginName, pluginModeName, pluginSubModeName) =>
                {
                    // Skips files for another device type or for a plugin not in the list; the
                    // list is matched without regard to case.
                    if (deviceType != deviceTypeToImport || pluginNamesToImport.FirstOrDefault(n => StringExtensions.EqualsNoCase(n, pluginName)) == null)
                    {
                        Tracer.Trace("Not loading from file " + deviceLayoutFileInfo.Name);
                        return; // exit
                    }

                    // found
                    DeviceLayout deviceLayout = this.GetDeviceLayout(deviceType, pluginName, pluginModeName, pluginSubModeName);

                    // Reads the extracted file into the existing layout object, replacing its
                    // contents.
                    if (deviceLayout == null || !deviceLayout.LoadFromFile(deviceLayoutFileInfo.FullName))
                    {
                        Tracer.Warning("Cannot load from file " + deviceLayoutFileInfo.Name);
                        return;
                    }

                    // Then writes the layout to its usual file in the layout folder, so the import
                    // survives the next Load.
                    deviceLayout.SaveToFile();
                    count++;
                });

                if (count > 0)
                {
                    this.LayoutsChanged?.Invoke(this, new EventArgs());
                }

                return count;
            }
            catch (Exception e)
            {
                Tracer.Error("Cannot import profile", e);
                throw;
            }
        }

        /// <summary>
        /// Returns the exact match for the four keys, or null; the fallback below applies only when
        /// no sub mode is given.
        /// </summary>
        public DeviceLayout GetDeviceLayout(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName)
        {
            lock (this._deviceLayouts)
            {
                DeviceLayout deviceLayout = this._deviceLayouts.FirstOrDefault(l => l.IsSameAs(deviceType, pluginName, pluginModeName, pluginSubModeName));

                // No sub mode requested and no layout found: use first sub-mode instead
                if (deviceLayout == null && pluginSubModeName == null)
                {
                    PluginMode plugin = this._pluginManager.GetPluginMode(pluginName, pluginModeName);
                    // GetPluginMode may return null for an unknown plugin or mode; then no
                    // layout is found.
                    deviceLayout = this._deviceLayouts.FirstOrDefault(l => l.IsSameAs(deviceType, pluginName, pluginModeName, plugin?.GetSubModes().FirstOrDefault()?.Name));
                }

                return deviceLayout;
            }
        }

        /// <summary>
        /// Looks in the requested sub mode first and then, if nothing is found, in the mode with no
        /// sub mode, where GetDeviceLayout may pick the first sub mode. Layouts that are not
        /// DeviceLayout1, and missing layouts, give null.
        /// </summary>
        public DeviceLayout1Item GetActionForControl(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName, DeviceControl deviceControl)
        {
            DeviceLayout1Item GetLayoutItem(String subModeName)
            {
                return (this.GetDeviceLayout(deviceType, pluginName, pluginModeName, subModeName) as DeviceLayout1)?.GetItem(deviceControl);
            }

            DeviceLayout1Item result = GetLayoutItem(pluginSubModeName);

            if (result == null && pluginSubModeName != null)
            {
                // no action found in this generic mode: try action of default mode instead
                result = GetLayoutItem(null);
            }

            return result;
        }

        public void SetActionForControl(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName, DeviceControl deviceControl, String actionName, String actionParameter)
        {
            // "@None" and "Reset@None", in any case, become null, which removes the control's
            // assignment.
            DeviceLayout1Item layoutItem = StringExtensions.EqualsNoCase(actionName, "@None") || StringExtensions.EqualsNoCase(actionName, "Reset@None") ? null : new DeviceLayout1Item(actionName, actionParameter);

            // Layouts that are missing or are not DeviceLayout1 are left as they are, and no event
            // is raised.
            if (this.GetDeviceLayout(deviceType, pluginName, pluginModeName, pluginSubModeName) is DeviceLayout1 deviceLayout)
            {
                deviceLayout.SetItem(deviceControl, layoutItem);
                deviceLayout.SaveToFile();
                this.LayoutsChanged?.Invoke(this, new EventArgs());
            }
        }

        #region Private fields

        /// <summary>
        /// Guarded by a lock on itself in Load and GetDeviceLayout.
        /// </summary>
        private readonly System.Collections.Generic.List<DeviceLayout> _deviceLayouts = new List<DeviceLayout>();
        private readonly PluginManager _pluginManager;
        private readonly String _layoutDirectoryPath;

        #endregion
    }
}
