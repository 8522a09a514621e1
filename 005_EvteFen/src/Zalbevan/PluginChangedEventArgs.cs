using System;

namespace Zalbevan
{
	// The plugin that became current or active; null when there is none.
	public class PluginChangedEventArgs : EventArgs
	{
		public PluginChangedEventArgs(Plugin plugin)
		{
			Plugin = plugin;
		}

		public Plugin Plugin { get; }
	}
}
