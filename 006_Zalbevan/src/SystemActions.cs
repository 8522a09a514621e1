/*
 * Runs system-level commands by parameter name and lists the parameters it supports.
 * "Windows.Lock" is the only recognized command; it calls the user32 LockWorkStation function. Any
 * other name only logs a warning. The parameter list is built on first request and then reused.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zalbevan
{
	public class SystemActions
	{
		private PluginActionParameter[] _commandParameters;

		[DllImport("user32.dll")]
		private static extern Boolean LockWorkStation();

		public void RunCommand(String actionParameter)
		{
			if (actionParameter == "Windows.Lock")
			{
				LockWorkStation();
			}
			else
			{
				Tracer.Warning($"Unknown command {actionParameter}. You need to add it to {nameof(this.GetCommandParameters)} method.");
			}
		}

		public PluginActionParameter[] GetCommandParameters()
		{
			// The array is built once and cached, and later calls return the same instance.
			if (_commandParameters == null)
			{
				var commandParameters = new List<PluginActionParameter>();
				commandParameters.Add(new PluginActionParameter("Windows.Lock", "Lock Windows", "Lock Windows"));
				_commandParameters = commandParameters.ToArray();
			}

			return _commandParameters;
		}
	}
}
