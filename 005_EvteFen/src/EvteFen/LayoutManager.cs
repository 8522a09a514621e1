/*
 * Keeps, per device type, an in-memory list of button layouts for every plugin mode and submode,
 * each backed by a file in a per-user layout directory. Load rebuilds that list from the plugin
 * manager and the files. The lookup and set methods read and change entries, and the reset methods
 * delete files and then call Load again. Export writes the chosen layouts into a zip whose entries
 * sit under a "Profiles" folder, and import reads that same layout back into existing entries.
 * LayoutsChanged tells listeners when the list or an entry has changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace EvteFen
{
   public class LayoutManager
   {
      private readonly PluginManager _pluginManager;
      /// <summary>
      /// Holds two entries for each plugin mode and each submode, one per device type added in
      /// AddLayout. Load and GetDeviceLayout lock on this list while they use it.
      /// </summary>
      private readonly List<DeviceLayout> _deviceLayouts = new List<DeviceLayout>();

      /// <summary>
      /// Built once in the constructor under the user's application data folder, and shared by
      /// every layout through SetFilePath.
      /// </summary>
      private readonly String _layoutDirectoryPath;

      /// <summary>
      /// Raised at the end of Load, after an import that brought in at least one layout, and after
      /// SetActionForControl changes an existing layout.
      /// </summary>
      public event EventHandler<EventArgs> LayoutsChanged;

      //------------------------------------------------------------

      public LayoutManager(PluginManager pluginManager)
      {
         this._pluginManager = pluginManager;

         this._layoutDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalbevan", "Layouts");
      }

      //------------------------------------------------------------

      private void EnsureLayoutDirectoryExists()
      {
         // A failure to create the directory is only logged, so callers go on with their own work
         // either way.
         if (!Directory.Exists(this._layoutDirectoryPath))
         {
            try
            {
               Tracer.Trace($"Creating layout directory at path '{this._layoutDirectoryPath}'.");
               Directory.CreateDirectory(this._layoutDirectoryPath);
            }
            catch (Exception exc)
            {
               Tracer.Warning($"Unable to create layout directory at path '{this._layoutDirectoryPath}'.", exc);
            }
         }
      }

      /// <summary>
      /// Deletes every file in the layout directory, not only layout files, then calls Load so the
      /// in-memory list is rebuilt from what is left on disk. A file that cannot be deleted is
      /// logged and the loop goes on to the next one.
      /// </summary>
      public void Reset()
      {
         Tracer.Trace("Resetting user profiles.");

         this.EnsureLayoutDirectoryExists();

         var dirInfo = new DirectoryInfo(this._layoutDirectoryPath);

         Tracer.Trace($"Deleting all user profiles from directory '{dirInfo.FullName}'.");

         foreach (var fileInfo in dirInfo.EnumerateFiles())
         {
            try
            {
               Tracer.Trace($"Deleting user profile '{fileInfo.FullName}'.");
               fileInfo.Delete();
            }
            catch (Exception exc)
            {
               Tracer.Warning($"Unable to delete user profile", exc);
            }
         }

         Tracer.Trace("Finished resetting user profiles.");

         this.Load();
      }

      /// <summary>
      /// Builds file names from the layouts currently in memory, so only files that match a loaded
      /// layout for this plugin are deleted. Names are compared without regard to case, and a file
      /// that is already gone is skipped.
      /// </summary>
      public void Reset(String pluginName)
      {
         Tracer.Trace($"Resetting user profile for plugin with name '{pluginName}'.");

         var deviceLayoutFilePath = String.Empty;

         this.EnsureLayoutDirectoryExists();

         foreach (var deviceLayout in this._deviceLayouts)
         {
            if (!deviceLayout.PluginName.EqualsNoCase(pluginName))
            {
               continue;
            }
            deviceLayoutFilePath = Path.Combine(this._layoutDirectoryPath, deviceLayout.CreateFileName());

            Tracer.Trace($"Deleting user profile '{deviceLayoutFilePath}'.");

            if (!File.Exists(deviceLayoutFilePath))
            {
               continue;
            }
            try
            {
               File.Delete(deviceLayoutFilePath);
            }
            catch (Exception exc)
            {
               Tracer.Warning($"Unable to delete user profile", exc);
            }
         }

         Tracer.Trace($"Finished resetting user profile for plugin with name '{pluginName}'.");

         // Reloading after the deletes lets the plugin's layouts go through AddLayout again, with
         // their files now missing.
         this.Load();
      }

      /// <summary>
      /// Clears the list and rebuilds it for every plugin: one layout for each mode with no
      /// submode, then one for each of its submodes. For example, a plugin with two modes, one of
      /// which has three submodes, gives (2 + 3) × 2 device types = 10 layouts.
      /// </summary>
      public void Load()
      {
         lock (this._deviceLayouts)
         {
            Tracer.Trace($"Loading layouts from directory '{this._layoutDirectoryPath}'.");

            this._deviceLayouts.Clear();

            this.EnsureLayoutDirectoryExists();

            foreach (var plugin in this._pluginManager.Plugins)
            {
               var modes = plugin.Modes;

               for (var m = 0; m < modes.Length; m++)
               {
                  var mode = modes[m];

                  this.AddLayout(plugin, mode, null);

                  if (!mode.HasSubModes)
                  {
                     continue;
                  }
                  var subModes = mode.GetSubModes();

                  for (var s = 0; s < subModes.Length; s++)
                  {
                     var subMode = subModes[s];

                     this.AddLayout(plugin, mode, subMode);
                  }
               }
            }

            // The event is raised while the lock is still held, so handlers that call
            // GetDeviceLayout on the same thread can re-enter the lock.
            this.LayoutsChanged?.Invoke(this, new EventArgs());
         }

         Tracer.Trace("Finished loading layouts.");
      }

      /// <summary>
      /// Adds one layout per device type without checking for an existing entry. GetDeviceLayout
      /// returns the first match, so a repeated call leaves later copies unreachable.
      /// </summary>
      public void AddLayout(Plugin plugin, PluginMode pluginMode, PluginMode pluginSubMode)
      {
         foreach(var deviceType in new DeviceType[] { DeviceType.Ralvivio, DeviceType.Zalbevan5 })
         {
            // A submode, when given, decides whether the layout is customizable and gives the
            // actions used for it. The parent mode supplies only its name.
            var defaultPluginMode = (pluginSubMode != null) ? pluginSubMode : pluginMode;

            var deviceLayout = new DeviceLayout(deviceType, plugin.Name, pluginMode.Name, pluginSubMode?.Name);

            deviceLayout.SetFilePath(this._layoutDirectoryPath);

            var isLoaded = false;

            // A layout is read from its file only when the mode is customizable. Otherwise, or
            // when the file cannot be loaded, it starts from the mode's default actions.
            if (defaultPluginMode.IsCustomizable)
            {
               if (deviceLayout.LoadFromFile())
               {
                  deviceLayout.Update(defaultPluginMode);
                  isLoaded = true;
               }
               else
               {
                  Tracer.Trace("Unable to load layout from file.");
               }
            }

            if (!isLoaded)
            {
               Tracer.Verbose("Initializing layout with default actions.");
               deviceLayout.InitWithDefault(defaultPluginMode);
            }

            this._deviceLayouts.Add(deviceLayout);
         }
      }

      /// <summary>
      /// Returns the number of layout files written. A plugin name given twice in pluginNames is
      /// processed again and counted again. The empty-array check runs before the try block, so
      /// that exception is not logged.
      /// </summary>
      public Int32 ExportProfile(String profilesFilePath, DeviceType deviceType, String[] pluginNames)
      {
         if(pluginNames.Length == 0)
         {
            throw new ArgumentException("No plugins specified.");
         }

         try
         {
            var count = 0;

            using (var tempDir = new TemporaryDirectory())
            {
               var profilesDir = tempDir.MakeFilePath(@"Profiles");

               Directory.CreateDirectory(profilesDir);

               foreach (var pluginName in pluginNames)
               {
                  // Only layouts already in memory are exported, matched by device type and by
                  // plugin name without regard to case.
                  foreach (var deviceLayout in this._deviceLayouts.Where(l => (l.DeviceType == deviceType) && l.PluginName.EqualsNoCase(pluginName)))
                  {
                     var profileLayoutFileName = deviceLayout.CreateFileName();
                     var profileLayoutFilePath = Path.Combine(profilesDir, profileLayoutFileName);

                     deviceLayout.SaveToFile(profileLayoutFilePath);

                     count += 1;
                  }
               }

               // Any existing file at the target path is deleted first, so the zip is written over
               // it rather than the call failing.
               if(File.Exists(profilesFilePath))
               {
                  File.Delete(profilesFilePath);
               }

               // The last argument, true, puts the "Profiles" folder itself into the archive. That
               // is the folder EnumProfileLayouts looks for after extracting.
               ZipFile.CreateFromDirectory(profilesDir, profilesFilePath, CompressionLevel.Fastest, true);
            }

            return count;
         }
         catch(Exception exc)
         {
            Tracer.Error("Unable to export profile.", exc);
            throw;
         }
      }

      public static (DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName) ParseLayoutFileName(String layoutFileName)
      {
         // Only the file name without its extension is parsed, so "Ralvivio,App,Main.json" gives
         // device Ralvivio, plugin "App", mode "Main" and no submode.
         var fileName = Path.GetFileNameWithoutExtension(layoutFileName);
         var parts = fileName.SplitCsv(',');
         // A device type that cannot be parsed falls back to Ralvivio rather than failing.
         var deviceType = parts[0].ToDeviceType(DeviceType.Ralvivio);
         var pluginName = parts[1];
         var pluginModeName = parts[2];
         // Submode names may contain commas, so every part after the third is rejoined with
         // commas; "Zalbevan5,App,Edit,A,B" gives submode "A,B". The plugin and mode names are
         // taken as single parts, and fewer than three parts makes the indexing throw.
         var pluginSubModeName = (parts.Length > 3) ? String.Join(",", parts, 3, parts.Length - 3) : null;

         return (deviceType, pluginName, pluginModeName, pluginSubModeName);
      }

      /// <summary>
      /// Extracts the zip into a temporary directory and calls the action for each top-level .json
      /// file in its "Profiles" folder, skipping home-mode files. Every exception is caught and
      /// logged here, including those thrown by the action, so callers get no exception and see
      /// only the layouts handled before the failure.
      /// </summary>
      private void EnumProfileLayouts(String profilesFilePath, Action<FileInfo, DeviceType, String, String, String> action)
      {
         try
         {
            using (var tempDir = new TemporaryDirectory())
            {
               ZipFile.ExtractToDirectory(profilesFilePath, tempDir.DirectoryPath);

               var profilesDir = new DirectoryInfo(tempDir.MakeFilePath(@"Profiles"));

               if (!profilesDir.Exists)
               {
                  Tracer.Warning("Profiles directory not found.");
                  return;
               }

               var deviceLayoutFileInfos = profilesDir.GetFiles("*.json");

               for (var f = 0; f < deviceLayoutFileInfos.Length; f++)
               {
                  var fileInfo = deviceLayoutFileInfos[f];

                  (var deviceType, var pluginName, var pluginModeName, var pluginSubModeName) = LayoutManager.ParseLayoutFileName(fileInfo.Name);

                  if (pluginModeName.EqualsNoCase(CommonStrings.HomeModeName))
                  {
                     Tracer.Trace("Ignoring built-in home mode.");

                     continue;
                  }

                  action(fileInfo, deviceType, pluginName, pluginModeName, pluginSubModeName);
               }
            }
         }
         catch(Exception exc)
         {
            Tracer.Error($"Unable to enumerate profile layouts.", exc);
         }
      }

      /// <summary>
      /// Returns each plugin name found in the archive once, in the order first seen. The duplicate
      /// check is case-sensitive, so "App" and "app" both appear. An archive that cannot be read
      /// gives an empty array.
      /// </summary>
      public String[] GetProfilePlugins(String profilesFilePath, DeviceType deviceTypeToImport)
      {
         try
         {
            var pluginsNames = new List<String>();

            this.EnumProfileLayouts(profilesFilePath, (deviceLayoutFileInfo, deviceType, pluginName, pluginModeName, pluginSubModeName) =>
            {
               if (!pluginsNames.Contains(pluginName))
               {
                  pluginsNames.Add(pluginName);
               }
            });

            return pluginsNames.ToArray();
         }
         catch(Exception exc)
         {
            Tracer.Error($"Unable to get profile plugin names.", exc);
            throw;
         }
      }

      /// <summary>
      /// Returns how many layouts were loaded into existing in-memory entries and saved. Files for
      /// another device type, or for a plugin not in pluginNamesToImport (compared without regard
      /// to case), are skipped without a warning.
      /// </summary>
      public Int32 ImportProfile(String profilesFilePath, DeviceType deviceTypeToImport, String[] pluginNamesToImport)
      {
         try
         {
            var count = 0;

            this.EnumProfileLayouts(profilesFilePath, (deviceLayoutFileInfo, deviceType, pluginName, pluginModeName, pluginSubModeName) =>
            {
               Tracer.Trace($"Reading profile layout from file {deviceLayoutFileInfo.Name}");

               if (deviceType != deviceTypeToImport || pluginNamesToImport.FirstOrDefault(n => n.EqualsNoCase(pluginName)) == null)
               {
                  return;
               }
               // A file with no submode may land on the mode's first-submode layout through the
               // fallback in GetDeviceLayout. A file for a mode that is not loaded finds no layout
               // and is only warned about.
               var deviceLayout = this.GetDeviceLayout(deviceType, pluginName, pluginModeName, pluginSubModeName);
               // The device type comes from each file name; files for a device type other than
               // deviceTypeToImport were skipped above.
               if (deviceLayout == null || !deviceLayout.LoadFromFile(deviceLayoutFileInfo.FullName))
               {
                  Tracer.Warning($"Unable to import device layout {deviceLayoutFileInfo.Name}");
                  return;
               }
               // Saved with no path, unlike the export, which passes the temporary folder's path.
               deviceLayout.SaveToFile();

               count += 1;
            });

            // The count is changed inside the callback, so it reflects only files that were loaded
            // and saved.
            if (count > 0)
            {
               this.LayoutsChanged?.Invoke(this, new EventArgs());
            }

            return count;
         }
         catch (Exception exc)
         {
            Tracer.Error($"Unable to import profile.", exc);
            throw;
         }
      }

      public DeviceLayout GetDeviceLayout(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName)
      {
         lock (this._deviceLayouts)
         {
            var deviceLayout = _deviceLayouts.FirstOrDefault(l => l.IsSameAs(deviceType, pluginName, pluginModeName, pluginSubModeName));

            // Without a submode, fall back to the layout of the mode's first submode

            if (deviceLayout == null && pluginSubModeName == null)
            {
               var pluginMode = _pluginManager.GetPluginMode(pluginName, pluginModeName);
               if (pluginMode != null)
               {
                  // When the mode has no submodes, the name searched for is null, so this search
                  // repeats the first one and still finds nothing.
                  deviceLayout = _deviceLayouts.FirstOrDefault(l => l.IsSameAs(deviceType, pluginName, pluginModeName, pluginMode.GetSubModes().FirstOrDefault()?.Name));
               }
            }

            return deviceLayout;
         }
      }

      /// <summary>
      /// Tries the exact layout first. If that layout is missing or has no item for the control, it
      /// calls itself again once with no submode. For example, a control with no item under submode
      /// "Edit" is looked up in the mode's own layout, or in its first-submode layout when that one
      /// is missing.
      /// </summary>
      public DeviceLayoutItem GetActionForControl(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName, DeviceControl deviceControl)
      {
         var deviceLayoutItem = this.GetDeviceLayout(deviceType, pluginName, pluginModeName, pluginSubModeName)?.GetItem(deviceControl);
         if(deviceLayoutItem != null)
         {
            return deviceLayoutItem;
         }

         // If there is no action for submode, we can also try without submode

         if(pluginSubModeName != null)
         {
            return this.GetActionForControl(deviceType, pluginName, pluginModeName, null, deviceControl);
         }

         return null;
      }

      /// <summary>
      /// The no-action and no-action-reset names both pass null to SetItem, and actionParameter is
      /// then not used. When no matching layout exists, nothing is saved and no event is raised.
      /// </summary>
      public void SetActionForControl(DeviceType deviceType, String pluginName, String pluginModeName, String pluginSubModeName, DeviceControl deviceControl, String actionName, String actionParameter)
      {
         var isNoAction = GenericActionNames.IsNoAction(actionName);

         var isNoActionReset = GenericActionNames.IsNoActionReset(actionName);

         var deviceLayoutItem = (isNoAction || isNoActionReset) ? null : new DeviceLayoutItem(actionName, actionParameter);

         var deviceLayout = this.GetDeviceLayout(deviceType, pluginName, pluginModeName, pluginSubModeName);
         if (deviceLayout != null)
         {
            deviceLayout.SetItem(deviceControl, deviceLayoutItem);
            deviceLayout.SaveToFile();

            this.LayoutsChanged?.Invoke(this, new EventArgs());
         }
      }
   }
}
