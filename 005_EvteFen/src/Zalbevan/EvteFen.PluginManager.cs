/*
 * Owns the program's plugins: it loads in-process plugins from the per-user Plugins folder, from
 * package subfolders there and from the executing assembly's location, and keeps them sorted by
 * display name. It also starts remote plugins as separate programs that talk through a websocket
 * server. A crash marker is kept per loaded plugin so that one which crashed is skipped next
 * session. Client application start, stop, activate and deactivate events, and mode changes, all
 * rerun UpdateCurrentPlugin. It picks the active plugin and the current one, raises change events
 * and stores the current plugin's name in the settings. Plugins is replaced by new arrays under
 * the _remotePlugins lock rather than changed in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using EvteFen;

namespace Zalbevan
{
	// Loads plugins from the plugin directories.
	public class PluginManager
	{
		public PluginManager(INativeApi nativeApi)
		{
			_nativeApi = nativeApi;
			// Both helpers receive this manager, so they can reach its plugins.
			PluginInstaller = new PluginInstallationManager(nativeApi, this);
			LibraryPackageManager = new LibraryPackageManager(nativeApi, this);
		}

		private INativeApi _nativeApi;

		public PluginInstallationManager PluginInstaller { get; }

		public LibraryPackageManager LibraryPackageManager { get; }

		public void LoadPlugins()
		{
			Tracer.Trace("Started loading plugins");

			var plugins = new List<Plugin>();

			var directoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "Plugins");
			// Plain "*Plugin.dll" files in the per-user folder load first, then each package
			// subfolder whose metadata yields a plugin file path.
			LoadPluginFromDirectory(directoryPath);

			// Installed plugin packages: a folder each, whose metadata names the plugin file
			foreach (var packageDirectoryPath in Directory.Exists(directoryPath) ? Directory.GetDirectories(directoryPath) : new string[0])
			{
				if (LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(packageDirectoryPath, out var metadata) && metadata.GetPluginFilePath(packageDirectoryPath) is string filePath)
					AddLoaded(LoadPlugin(filePath));
			}

			// The path GetFilePath gives for the executing assembly is searched the same way, for
			// plugins shipped with the program.
			directoryPath = Assembly.GetExecutingAssembly().GetFilePath();
			LoadPluginFromDirectory(directoryPath);

			// Plugins that failed to load were never added, so the array holds only loaded ones.
			Plugins = plugins.OrderBy(p => p.Info.DisplayName).ToArray();

			var name = ZalbevanSettings.Instance.Get("LastCurrentPlugin", "Lightroom", "Zalbevan");
			// The name saved by ChangeCurrentPlugin is restored, defaulting to "Lightroom"; when
			// no plugin has that name the first one is used, or null when there are none.
			CurrentPlugin = Plugins.ByName(name) ?? Plugins.FirstOrDefault();
			Tracer.Trace("Current plugin: '" + CurrentPlugin?.Name + "'");
			// The restored choice is only a starting point: an active or running plugin found here
			// takes over.
			UpdateCurrentPlugin();

			foreach (var plugin in Plugins)
				FollowPlugin(plugin);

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
					AddLoaded(LoadPlugin(fileInfo.FullName));
			}

			void AddLoaded(Plugin plugin)
			{
				if (plugin != null)
					plugins.Add(plugin);
			}
		}

		// Creates and loads the plugin of the file; null when it cannot be created or refuses to load, or
		// when it crashed the last session and is the same version still.
		internal Plugin LoadPlugin(string filePath)
		{
			// A plugin that left its crash marker is skipped.
			if (PluginCrashChecker.DidPluginCrash(filePath))
			{
				Tracer.Warning("Plugin not loaded because it crashed in the last session: '" + filePath + "'");
				return null;
			}

			var plugin = PluginLoader.Load(filePath, _nativeApi);
			if (plugin == null)
				Tracer.Trace("Plugin not created");
			else if (plugin.CanLoad() == false)
				Tracer.Trace("Plugin not loaded because CanLoad() returned false");
			else
			{
				// The marker is created before Load runs, so a crash inside Load also leaves it
				// behind for the next session.
				lock (_crashCheckers)
					_crashCheckers[plugin] = new PluginCrashChecker(filePath);
				// Load is reached only when the plugin was created and CanLoad returned true;
				// every other path returns null.
				plugin.Load();
				Tracer.Trace("Plugin loaded: '" + plugin.Name + "' version '" + plugin.Info.Version + "'");
				return plugin;
			}
			return null;
		}

		// The crash markers of the loaded plugins, in the log folder's PluginCrashes: each is written when
		// its plugin is loaded and deleted when it is unloaded, so one that is left tells of a crash.
		private readonly Dictionary<Plugin, PluginCrashChecker> _crashCheckers = new Dictionary<Plugin, PluginCrashChecker>();

		private void DisposeCrashChecker(Plugin plugin)
		{
			lock (_crashCheckers)
			{
				if (_crashCheckers.TryGetValue(plugin, out var crashChecker))
				{
					crashChecker.Dispose();
					_crashCheckers.Remove(plugin);
				}
			}
		}

		private void FollowPlugin(Plugin plugin)
		{
			// Every start, stop, activation, deactivation and mode change re-picks the active and
			// current plugin.
			plugin.ClientApplication.ApplicationStarted += (s, e) => UpdateCurrentPlugin();
			plugin.ClientApplication.ApplicationStopped += (s, e) => UpdateCurrentPlugin();
			plugin.ClientApplication.ApplicationActivated += (s, e) => UpdateCurrentPlugin();
			plugin.ClientApplication.ApplicationDeactivated += (s, e) => UpdateCurrentPlugin();  // Find new ACTIVE plugin
			plugin.ModeChanged += (s, e) => UpdateCurrentPlugin();
		}

		// Joins a plugin loaded while the service runs to the others; false when one of its name is there.
		internal bool AddPlugin(Plugin plugin)
		{
			// The _remotePlugins lock also guards replacing Plugins; LoadRemotePlugin calls this
			// while already holding it, which the re-entrant lock allows.
			lock (_remotePlugins)
			{
				if (GetPlugin(plugin.Name) != null)
				{
					Tracer.Warning($"Plugin '{plugin.Name}' is already loaded");
					return false;
				}
				// A new sorted array is built, so any array handed out earlier stays as it was.
				Plugins = (Plugins ?? new Plugin[0]).Concat(new[] { plugin }).OrderBy(p => p.Info.DisplayName).ToArray();
			}
			FollowPlugin(plugin);
			UpdateCurrentPlugin();
			return true;
		}

		// Unloads a plugin and takes it out of the others.
		internal void RemovePlugin(Plugin plugin)
		{
			Tracer.Trace($"Started unloading plugin '{plugin.Name}'");
			// A failing Unload is only traced, so the crash marker is still removed and the plugin
			// still taken out.
			try { plugin.Unload(); }
			catch (Exception exc) { Tracer.Trace($"Cannot unload plugin", exc); }
			DisposeCrashChecker(plugin);
			lock (_remotePlugins)
				Plugins = Plugins.Where(p => p != plugin).ToArray();
			// Clearing the active plugin and moving the current one to the first left keeps
			// neither pointing at a removed plugin. With none left, UpdateCurrentPlugin sets both
			// to null.
			if (ActivePlugin == plugin)
				ActivePlugin = null;
			if (CurrentPlugin == plugin)
				ChangeCurrentPlugin(Plugins.FirstOrDefault());
			UpdateCurrentPlugin();
		}

		// Remote plugins: programs of their own, each described by a PluginInfo.json, that talk to the
		// service through their path on the remote plugin websocket server.
		private readonly List<RemotePlugin> _remotePlugins = new List<RemotePlugin>();

		public RemotePluginWebSocketServer RemotePluginWebSocketServer { get; } = new RemotePluginWebSocketServer();

		public int RemotePluginsCount
		{
			get { lock (_remotePlugins) return _remotePlugins.Count; }
		}

		public RemotePlugin[] RemotePlugins
		{
			get { lock (_remotePlugins) return _remotePlugins.ToArray(); }
		}

		// Loads the remote plugin that the PluginInfo.json file (or the folder holding it) describes: its
		// path on the websocket server answers, and its program is started with the path's address.
		public bool LoadRemotePlugin(string manifestPath)
		{
			Tracer.Trace("Loading remote plugin from '" + manifestPath + "'");
			RemotePluginInfo info;
			// A folder is read for its manifest and any other path is read as the manifest file
			// itself; an unreadable manifest ends the load with false.
			if (!(Directory.Exists(manifestPath) ? RemotePluginInfo.TryReadFromDirectory(manifestPath, out info) : RemotePluginInfo.TryReadFromFile(manifestPath, out info)))
				return false;

			lock (_remotePlugins)
			{
				if (GetPlugin(info.Name) != null)
				{
					Tracer.Warning($"Plugin '{info.Name}' is already loaded");
					return false;
				}
				// The websocket server is started on first use, when its port is still 0; if it
				// cannot start, no remote plugin loads.
				if (RemotePluginWebSocketServer.Port == 0 && RemotePluginWebSocketServer.Start() == false)
					return false;

				var plugin = new RemotePlugin(info, RemotePluginWebSocketServer);
				plugin.Initialize(new RemotePluginClientApplication(), _nativeApi);
				// The handler is registered before the program starts, so its path answers once
				// the program connects; it is taken back off if the program cannot start.
				RemotePluginWebSocketServer.AddPluginHandler(plugin);
				if (StartRemotePluginProcess(plugin) == false)
				{
					RemotePluginWebSocketServer.RemovePluginHandler(plugin);
					return false;
				}
				plugin.Load();
				_remotePlugins.Add(plugin);
				// The remote plugin joins the in-process ones, so it can become active or current
				// like them.
				AddPlugin(plugin);
			}
			Tracer.Trace($"Remote plugin '{info.Name}' loaded from '{info.PluginDirectory.FullName}'");
			return true;
		}

		// Finds a remote plugin by its name or by the PluginInfo.json file (or folder) it was loaded from.
		public bool TryGetRemotePlugin(string nameOrManifestPath, out RemotePlugin remotePlugin)
		{
			// Null when the argument is not an existing file or folder, so only the name
			// comparison can match then.
			var directoryPath = GetManifestDirectoryPath(nameOrManifestPath);
			lock (_remotePlugins)
				remotePlugin = _remotePlugins.FirstOrDefault(p => p.Name.EqualsNoCase(nameOrManifestPath) || p.DirectoryPath == directoryPath);
			return remotePlugin != null;
		}

		// Unloads the remote plugin of that name (or PluginInfo.json): its path stops answering and its program is ended.
		public bool UnloadRemotePlugin(string nameOrManifestPath)
		{
			lock (_remotePlugins)
			{
				if (TryGetRemotePlugin(nameOrManifestPath, out var plugin) == false)
				{
					Tracer.Warning($"No remote plugin '{nameOrManifestPath}'");
					return false;
				}
				// The order is: forget it, stop answering its path, end its program, then unload
				// and remove it like any plugin.
				_remotePlugins.Remove(plugin);
				RemotePluginWebSocketServer.RemovePluginHandler(plugin);
				StopRemotePluginProcess(plugin);
				RemovePlugin(plugin);
			}
			return true;
		}

		// The folder of an existing PluginInfo.json file or folder; null for anything else.
		private static string GetManifestDirectoryPath(string manifestPath)
		{
			try
			{
				// A trailing separator is trimmed, so "C:\p\" and "C:\p" both give "C:\p", while
				// "C:\p\PluginInfo.json" gives its folder "C:\p".
				var path = Path.GetFullPath(manifestPath).TrimEnd(Path.DirectorySeparatorChar);
				return Directory.Exists(path) ? path : File.Exists(path) ? Path.GetDirectoryName(path) : null;
			}
			catch (Exception exc) when (exc is ArgumentException || exc is NotSupportedException || exc is PathTooLongException)
			{
				return null;
			}
		}

		private bool StartRemotePluginProcess(RemotePlugin plugin)
		{
			// The program gets its websocket address as its only argument and runs in its plugin
			// folder.
			var address = $"ws://localhost:{RemotePluginWebSocketServer.Port}{RemotePluginWebSocketServer.GetPluginHandlePath(plugin.Name)}";
			try
			{
				var process = Process.Start(new ProcessStartInfo(plugin.RemotePluginInfo.PluginFilePath, address) { UseShellExecute = false, WorkingDirectory = plugin.DirectoryPath });
				plugin.ProcessId = process.Id;
				// If the program has already exited, reading its name throws, and the name stays
				// unset.
				try { plugin.ProcesssName = process.ProcessName; }
				catch (InvalidOperationException) { }  // It has ended already
				Tracer.Trace($"Remote plugin '{plugin.Name}' program started: process {plugin.ProcessId} '{plugin.ProcesssName}' with '{address}'");
				return true;
			}
			catch (Exception exc)
			{
				Tracer.Error($"Cannot start remote plugin program '{plugin.RemotePluginInfo.PluginFilePath}'", exc);
				return false;
			}
		}

		private static void StopRemotePluginProcess(RemotePlugin plugin)
		{
			try
			{
				var process = Process.GetProcessById(plugin.ProcessId);
				// The process is killed only when its name matches the one recorded at start, so
				// an id reused by another program is left alone; an unset name kills nothing.
				if (plugin.ProcesssName != null && process.ProcessName == plugin.ProcesssName)
					process.Kill();
			}
			catch (Exception exc)
			{
				Tracer.Trace($"Remote plugin '{plugin.Name}' program has ended", exc);
			}
		}

		public void UnloadPlugins()
		{
			Tracer.Trace("Started unloading plugins");
			// Remote plugins go first, each removing itself through RemovePlugin, before the
			// server stops and the rest are unloaded.
			foreach (var remotePlugin in RemotePlugins)
				UnloadRemotePlugin(remotePlugin.Name);
			RemotePluginWebSocketServer.Stop();
			if (Plugins != null)
			{
				foreach (var plugin in Plugins)
				{
					Tracer.Trace($"Started unloading plugin '{plugin.Name}'");
					try { plugin.Unload(); }
					catch (Exception exc) { Tracer.Trace($"Cannot unload plugin", exc); }
					DisposeCrashChecker(plugin);
				}
			}
			// Emptying the list makes the following UpdateCurrentPlugin set the active and current
			// plugins to null.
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

		/// <summary>
		/// For a mode without submodes the submode id is ignored and the mode itself is returned;
		/// otherwise the result is the named submode, or null.
		/// </summary>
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
			// With a null deviceControl every action in a layout item of this control type
			// qualifies; otherwise only actions listing that control among their default or other
			// controls.
			var layoutItems = pluginMode.GetLayoutItems(deviceControlType);

			void AddAction(string actionName)
			{
				// The dictionary is keyed by action name, so an action reached through several
				// controls appears once; names the plugin does not know are logged and left out.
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

			// "@None" is always offered, and commands or adjustments each get their own extra
			// built-in actions, if the plugin defines them.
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
			// With no active plugin the current one is kept while it runs, else the first running
			// plugin; if none runs, the null is ignored and the old current plugin stays.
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
			// Unlike the current plugin, the active plugin may become null, and that change is
			// announced too.
			if (ActivePlugin != newActivePlugin || !(ActivePlugin?.IsSameAs(newActivePlugin) ?? false))
			{
				Tracer.Trace("New active plugin: '" + ActivePlugin?.Name + "' -> '" + newActivePlugin?.Name + "'");
				ActivePlugin = newActivePlugin;
				ActivePluginChanged?.Invoke(this, new PluginChangedEventArgs(newActivePlugin));
			}

			// An active plugin is always made current as well; the return value is null when none
			// is active, which sends UpdateCurrentPlugin to its running-plugin fallback.
			if (newActivePlugin != null)
				ChangeCurrentPlugin(newActivePlugin);

			return ActivePlugin;
		}

		public bool IsPluginSupportedByDevice(Plugin plugin, DeviceType deviceType)
		{
			// SingleEncoder and Rogue devices accept every plugin; any other device accepts only
			// the five names listed, compared without case.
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
