using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Zalbevan
{
	// Loads plugins from the plugin directories.
	public class PluginManager
	{
		public PluginManager(INativeApi nativeApi)
		{
			_nativeApi = nativeApi;
		}

		private INativeApi _nativeApi;

		public void LoadPlugins()
		{
			Tracer.Trace("Started loading plugins");

			var plugins = new List<Plugin>();

			var directoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "Plugins");
			LoadPluginFromDirectory(directoryPath);

			directoryPath = Assembly.GetExecutingAssembly().GetFilePath();
			LoadPluginFromDirectory(directoryPath);

			Plugins = plugins.OrderBy(p => p.Info.DisplayName).ToArray();

			var name = ZalbevanSettings.Instance.Get("LastCurrentPlugin", "Lightroom", "Zalbevan");
			CurrentPlugin = Plugins.ByName(name) ?? Plugins.FirstOrDefault();
			Tracer.Trace("Current plugin: '" + CurrentPlugin?.Name + "'");
			UpdateCurrentPlugin();

			foreach (var plugin in Plugins)
			{
				plugin.ClientApplication.ApplicationStarted += (s, e) => UpdateCurrentPlugin();
				plugin.ClientApplication.ApplicationStopped += (s, e) => UpdateCurrentPlugin();
				plugin.ClientApplication.ApplicationActivated += (s, e) => UpdateCurrentPlugin();
				plugin.ClientApplication.ApplicationDeactivated += (s, e) => UpdateCurrentPlugin();  // Find new ACTIVE plugin
				plugin.ModeChanged += (s, e) => UpdateCurrentPlugin();
			}

			Tracer.Trace($"Finished loading {Plugins.Length} plugins");

			void LoadPluginFromDirectory(string directoryPathIn)
			{
				Tracer.Trace("Loading from '" + directoryPathIn + "'");
				var directoryInfo = new DirectoryInfo(directoryPathIn);
				if (directoryInfo.Exists == false)
				{
					Tracer.Trace("Directory does not exist");
					return;
				}

				var fileInfos = directoryInfo.GetFiles("*Plugin.dll");
				foreach (var fileInfo in fileInfos)
				{
					var plugin = PluginLoader.Load(fileInfo.FullName, _nativeApi);
					if (plugin == null)
						Tracer.Trace("Plugin not created");
					else if (plugin.CanLoad() == false)
						Tracer.Trace("Plugin not loaded because CanLoad() returned false");
					else
					{
						plugin.Load();
						Tracer.Trace("Plugin loaded: '" + plugin.Name + "' version '" + plugin.Info.Version + "'");
						plugins.Add(plugin);
					}
				}
			}
		}

		public void UnloadPlugins()
		{
			Tracer.Trace("Started unloading plugins");
			if (Plugins != null)
			{
				foreach (var plugin in Plugins)
				{
					Tracer.Trace($"Started unloading plugin '{plugin.Name}'");
					try { plugin.Unload(); }
					catch (Exception exc) { Tracer.Trace($"Cannot unload plugin", exc); }
				}
			}
			Plugins = new Plugin[0];
			UpdateCurrentPlugin();
			Tracer.Trace("Finished unloading plugins");
		}

		public Plugin[] Plugins { get; private set; }

		public Plugin GetPlugin(string pluginName)
		{
			return Plugins.ByName(pluginName);
		}

		public PluginMode GetPluginMode(string pluginName, string pluginModeId)
		{
			return GetPlugin(pluginName)?.GetMode(pluginModeId);
		}

		public PluginMode GetPluginSubMode(string pluginName, string pluginModeId, string pluginSubModeId)
		{
			return GetPluginMode(pluginName, pluginModeId)?.GetSubMode(pluginSubModeId);
		}

		public PluginMode GetPluginMode(string pluginName, string pluginModeId, string pluginSubModeId)
		{
			var mode = GetPluginMode(pluginName, pluginModeId);
			if (mode == null)
				return null;

			if (mode.HasSubModes == false)
				return mode;
			else
				return mode.GetSubMode(pluginSubModeId);
		}

		public PluginAction GetPluginAction(string pluginName, string actionName)
		{
			var plugin = GetPlugin(pluginName);
			if (plugin == null)
				return null;

			return plugin.Actions.ByName(actionName);
		}

		public PluginAction[] GetAvailableActionsForControl(string pluginName, string pluginModeName, string pluginSubModeName, DeviceControl deviceControl)
		{
			var plugin = GetPlugin(pluginName);
			var pluginMode = GetPluginMode(pluginName, pluginModeName, pluginSubModeName);

			return GetAvailableActionsForControl(plugin, pluginMode, deviceControl.ControlType, deviceControl);
		}

		public PluginAction[] GetAvailableActionsForControl(Plugin plugin, PluginMode pluginMode, DeviceControlType deviceControlType, DeviceControl deviceControl)
		{
			// Gather available actions assosiated with all controls of given control type (Encoder, Screen button, etc.)
			var pluginActions = new Dictionary<string, PluginAction>();
			var layoutItems = pluginMode.GetLayoutItems(deviceControlType);

			void AddAction(string actionName)
			{
				if (pluginActions.ContainsKey(actionName) == false)
				{
					var pluginAction = plugin.Actions.ByName(actionName);
					if (pluginAction == null)
						Tracer.Warning("Unknown control action '" + actionName + "'");
					else
						pluginActions[pluginAction.Name] = pluginAction;
				}
			}

			foreach (var layoutItem in layoutItems)
			{
				void ForEachControl(DeviceControl[] actionControls)
				{
					foreach (var deviceControlIt in actionControls)
					{
						if (deviceControl == null || deviceControlIt == deviceControl)
							AddAction(layoutItem.ActionName);
					}
				}

				ForEachControl(layoutItem.DefaultControls);
				ForEachControl(layoutItem.OtherControls);
			}

			AddAction("@None");

			if (deviceControlType == DeviceControlType.Command)
			{
				AddAction("@ActivateZalbevanConfiguration");
				AddAction("@ActivateClientApplication");
				AddAction("@ActivateAnyClientApplication");
				AddAction("@ToggleKeyboardMode");
				AddAction("@MouseDoubleClick");
			}
			else if (deviceControlType == DeviceControlType.Adjustment)
			{
				AddAction("@MouseDragAndDropHorizontally");
				AddAction("@MouseDragAndDropVertically");
			}

			return pluginActions.Values.ToArray();
		}

		public Plugin UpdateCurrentPlugin()
		{
			if (Plugins == null || Plugins.Length == 0)
			{
				Tracer.Warning("No plugins to update");
				ActivePlugin = null;
				CurrentPlugin = null;
				return null;
			}

			// Find a new ACTIVE plugin if OLD ACTIVE plugin is not running anymore
			var newActivePlugin =
				(ActivePlugin?.IsActive() ?? false) ?
				ActivePlugin :
				Plugins.FirstOrDefault(plugin => plugin.IsActive());

			// Set new ACTIVE plugin if found (this function will find new ACTIVE MODE)
			var newCurrentPlugin = ChangeActivePlugin(newActivePlugin);
			if (newCurrentPlugin == null)
			{
				// Find a new CURRENT plugin if OLD CURRENT plugin is not running anymore
				newCurrentPlugin =
					(CurrentPlugin?.IsRunning() ?? false) ?
					CurrentPlugin :
					Plugins.FirstOrDefault(plugin => plugin.IsRunning());
			}

			return ChangeCurrentPlugin(newCurrentPlugin);
		}

		public Plugin CurrentPlugin { get; private set; }

		public event EventHandler<PluginChangedEventArgs> CurrentPluginChanged;

		private Plugin ChangeCurrentPlugin(Plugin newCurrentPlugin)
		{
			// If there is a new currentPlugin and (is not current plugin or identityString has changed), then...
			if (newCurrentPlugin != null && ((CurrentPlugin != newCurrentPlugin || !(CurrentPlugin?.IsSameAs(newCurrentPlugin) ?? false))))
			{
				Tracer.Trace("New current plugin: '" + CurrentPlugin?.Name + "' -> '" + newCurrentPlugin?.Name + "'");
				CurrentPlugin = newCurrentPlugin;
				ZalbevanSettings.Instance.Set("LastCurrentPlugin", newCurrentPlugin.Name);

				CurrentPluginChanged?.Invoke(this, new PluginChangedEventArgs(newCurrentPlugin));
			}

			return CurrentPlugin;
		}

		public Plugin ActivePlugin { get; private set; }

		public event EventHandler<PluginChangedEventArgs> ActivePluginChanged;

		private Plugin ChangeActivePlugin(Plugin newActivePlugin)
		{
			if (ActivePlugin != newActivePlugin || !(ActivePlugin?.IsSameAs(newActivePlugin) ?? false))
			{
				Tracer.Trace("New active plugin: '" + ActivePlugin?.Name + "' -> '" + newActivePlugin?.Name + "'");
				ActivePlugin = newActivePlugin;
				ActivePluginChanged?.Invoke(this, new PluginChangedEventArgs(newActivePlugin));
			}

			if (newActivePlugin != null)
				ChangeCurrentPlugin(newActivePlugin);

			return ActivePlugin;
		}

		public bool IsPluginSupportedByDevice(Plugin plugin, DeviceType deviceType)
		{
			return
				DeviceType.SingleEncoder == deviceType ||
				DeviceType.Rogue == deviceType ||
				plugin.Name.EqualsNoCase("Lightroom") ||
				plugin.Name.EqualsNoCase("Lightroom6") ||
				plugin.Name.EqualsNoCase("CaptureOne") ||
				plugin.Name.EqualsNoCase("Aurora") ||
				plugin.Name.EqualsNoCase("Photoshop");
		}
	}
}
