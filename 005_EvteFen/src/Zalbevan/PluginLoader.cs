using System;
using System.Linq;
using System.Reflection;

namespace Zalbevan
{
	// Creates the plugin of a plugin assembly together with its client application.
	public static class PluginLoader
	{
		// Returns null when the file cannot be loaded or lacks a Plugin or ClientApplication class.
		public static Plugin Load(string filePath, INativeApi nativeApi)
		{
			try
			{
				Tracer.Trace("Loading plugin '" + filePath + "'");
				var types = Assembly.LoadFrom(filePath).GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToArray();

				// The files never pair them: an assembly holds one plugin and one client application.
				var pluginType = types.FirstOrDefault(t => typeof(Plugin).IsAssignableFrom(t));
				var clientApplicationType = types.FirstOrDefault(t => typeof(ClientApplication).IsAssignableFrom(t));
				if (pluginType == null || clientApplicationType == null)
				{
					Tracer.Warning("No plugin or client application class in '" + filePath + "'");
					return null;
				}

				var plugin = (Plugin)Activator.CreateInstance(pluginType);
				plugin.Localization = LocalizationManager.Instance?.CreatePluginLocalizationEngine(plugin.Assembly, plugin.Name);
				plugin.Initialize((ClientApplication)Activator.CreateInstance(clientApplicationType), nativeApi);
				return plugin;
			}
			catch (Exception exc)
			{
				Tracer.Error("Cannot load plugin '" + filePath + "'", exc);
				return null;
			}
		}
	}
}
