/*
 * Serves read-only JSON under /api/plugins: plugin lists, customizable modes and submodes, command
 * parameter values and groups, and the device controls a mode lets users customize. The handlers
 * resolve plugins and modes from the route values through the injected context. Several handlers
 * return whole objects or only names depending on NancyExtensions.IncludeDetails. The controls
 * handler scores each button and dial control whose modifiers match the query, then keeps those
 * scoring above one that pass the mode's include and exclude lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;

namespace Zalbevan
{
	public class PluginsModule : NancyModule
	{
		/// <summary>
		/// The only state the handlers share; every lookup of plugins, modes, devices and parameter
		/// values goes through it.
		/// </summary>
		readonly IRestApiContext restApiContext;

		public PluginsModule(IRestApiContext restApiContext) : base("/api/plugins")
		{
			this.restApiContext = restApiContext;

			Get["/"] = parameters => GetPluginList();
			Get["/{pluginId}/"] = parameters => GetPluginNode(parameters);
			Get["/{pluginId}/isenabled"] = parameters => GetPluginEnabled(parameters);
			Get["/{pluginId}/modes"] = parameters => GetPluginModes(parameters);
			Get["/{pluginId}/modes/{pluginModeId}"] = parameters => GetPluginMode(parameters);
			Get["/{pluginId}/modes/{pluginModeId}/submodes"] = parameters => GetPluginSubModes(parameters);
			Get["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}"] = parameters => GetPluginSubMode(parameters);
			Get["/{pluginId}/commands/{commandId}/parametervalues"] = parameters => GetActionParameters(parameters);
			Get["/{pluginId}/commands/{commandId}/parametergroups"] = parameters => GetActionParameterGroups(parameters);
			// The trailing asterisk makes groupName a greedy Nancy capture, so a group name may
			// contain slashes.
			Get["/{pluginId}/commands/{commandId}/parametergroups/{groupName*}"] = parameters => GetSubActionParameterValues(parameters);
			Get["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/customizable"] = parameters => GetCustomizablePluginControls(parameters);
		}

		/// <summary>
		/// Get the list of all plugins
		/// </summary>
		Response GetPluginList()
		{
			return NancyExtensions.IncludeDetails(this)
				? Response.AsJson(restApiContext.GetPluginManager().Plugins.Select(p => p.Info), HttpStatusCode.OK)
				: Response.AsJson(restApiContext.GetPluginManager().Plugins.Select(p => p.Name), HttpStatusCode.OK);
		}

		/// <summary>
		/// Calling with a dynamic argument yields a dynamic result, so returning it as Plugin gives
		/// callers a statically typed value.
		/// </summary>
		static Plugin GetPlugin(IRestApiContext restApiContext, dynamic parameters)
		{
			return restApiContext.GetPlugin(parameters);
		}

		/// <summary>
		/// Get a specific plugin
		/// </summary>
		Response GetPluginNode(dynamic parameters)
		{
			// A plugin that is not found gives a null JSON body with status 200, not a 404.
			Plugin plugin = GetPlugin(restApiContext, parameters);
			return NancyExtensions.IncludeDetails(this)
				? Response.AsJson(plugin?.Info, HttpStatusCode.OK)
				: Response.AsJson(plugin?.Name, HttpStatusCode.OK);
		}

		/// <summary>
		/// Check if the plugin is compatible with the current device
		/// </summary>
		Response GetPluginEnabled(dynamic parameters)
		{
			Plugin plugin = GetPlugin(restApiContext, parameters);
			var enabled = restApiContext.GetPluginManager().IsPluginSupportedByDevice(plugin, restApiContext.GetDeviceManager().GetCurrentDevice());
			return Response.AsJson(enabled, HttpStatusCode.OK);
		}

		Response GetPluginModes(dynamic parameters)
		{
			// The cast is needed because the dynamically bound call would otherwise be dynamic,
			// and a lambda cannot be passed to a dynamically bound Where.
			var modes = ((Plugin)GetPlugin(restApiContext, parameters)).Modes.Where(m => m.IsCustomizable);
			return NancyExtensions.IncludeDetails(this)
				? Response.AsJson(modes, HttpStatusCode.OK)
				: Response.AsJson(modes.Select(m => m.Name), HttpStatusCode.OK);
		}

		static PluginMode GetPluginMode(IRestApiContext restApiContext, dynamic parameters)
		{
			return restApiContext.GetPluginMode(parameters);
		}

		Response GetPluginMode(dynamic parameters)
		{
			PluginMode mode = GetPluginMode(restApiContext, parameters);
			return NancyExtensions.IncludeDetails(this)
				? Response.AsJson(mode, HttpStatusCode.OK)
				: Response.AsJson(mode?.Name, HttpStatusCode.OK);
		}

		Response GetPluginSubModes(dynamic parameters)
		{
			PluginMode mode = GetPluginMode(restApiContext, parameters);
			// Submodes are filtered by IsCustomizable, but the mode.Yield() result used when there
			// are no submodes is not.
			var subModes = mode.HasSubModes ? mode.GetSubModes().Where(m => m.IsCustomizable) : mode.Yield();
			return NancyExtensions.IncludeDetails(this)
				? Response.AsJson(subModes, HttpStatusCode.OK)
				: Response.AsJson(subModes.Select(m => m.Name), HttpStatusCode.OK);
		}

		static PluginMode GetPluginSubMode(IRestApiContext restApiContext, dynamic parameters)
		{
			return restApiContext.GetPluginSubMode(parameters);
		}

		Response GetPluginSubMode(dynamic parameters)
		{
			// An unknown or absent submode falls back to the parent mode.
			PluginMode pluginMode = GetPluginSubMode(restApiContext, parameters) ?? GetPluginMode(restApiContext, parameters);
			return NancyExtensions.IncludeDetails(this)
				? Response.AsJson(pluginMode, HttpStatusCode.OK)
				: Response.AsJson(pluginMode?.Name, HttpStatusCode.OK);
		}

		/// <summary>
		/// Get the list of parameter values of a plugin command
		/// </summary>
		Response GetActionParameters(dynamic parameters)
		{
			var plugin = restApiContext.GetPlugin(parameters) as Plugin;
			var commandId = parameters.commandId.Value as string;
			// Values come from the GetEvteFen() object, while the two group routes below ask the
			// plugin itself.
			var actionParameters = restApiContext.GetEvteFen().GetActionParameterValues(plugin, commandId);
			return Response.AsJson(actionParameters, HttpStatusCode.OK);
		}

		Response GetActionParameterGroups(dynamic parameters)
		{
			var plugin = restApiContext.GetPlugin(parameters) as Plugin;
			var commandId = parameters.commandId.Value as string;
			var actionParameterGroups = plugin.GetActionParameterGroups(commandId);
			Tracer.Trace($"{actionParameterGroups.Length} groups found");
			return Response.AsJson(actionParameterGroups, HttpStatusCode.OK);
		}

		Response GetSubActionParameterValues(dynamic parameters)
		{
			var plugin = restApiContext.GetPlugin(parameters) as Plugin;
			var commandId = parameters.commandId.Value as string;
			var groupName = parameters.groupName.Value as string;
			var actionParameters = plugin.GetActionParameterValues(commandId, groupName);
			Tracer.Trace($"{actionParameters.Length} items found for group '{groupName}'");
			return Response.AsJson(actionParameters, HttpStatusCode.OK);
		}

		/// <summary>
		/// Get the customizable device controls of a plugin mode or submode
		/// </summary>
		Response GetCustomizablePluginControls(dynamic parameters)
		{
			// Unlike the single-submode route, there is no fallback to the parent mode here, so a
			// missing submode raises an exception.
			PluginMode mode = GetPluginSubMode(restApiContext, parameters);
			if (mode == null)
				throw new ArgumentException("Mode or submode not found");

			if (!mode.IsCustomizable)
				return Response.AsJson(Enumerable.Empty<string>(), HttpStatusCode.OK);

			// A missing or unparsable modifiers query gives AllModifiers, which the next check
			// rejects, so the caller must send a specific modifier set.
			var deviceControlModifiers = GetDeviceControlModifiers();
			if (deviceControlModifiers == DeviceControlExtensions.AllModifiers)
				throw new ArgumentException();

			// Maps each control to a score: 1 for each default use on an item without an action
			// parameter, 2 for any other use.
			var allControls = new Dictionary<DeviceControl, int>();
			ScanDeviceControls(DeviceControlType.Button, ref mode, deviceControlModifiers, ref allControls);
			ScanDeviceControls(DeviceControlType.Dial, ref mode, deviceControlModifiers, ref allControls);

			var controls = new List<DeviceControlCode>();
			var customizableControls = mode.GetCustomizableControls();
			var nonCustomizableControls = mode.GetNonCustomizableControls();
			foreach (var pair in allControls)
			{
				var control = pair.Key;
				var parameterCount = pair.Value;

				var code = control.Code;
				// A score of 1 means a single plain default use, so the control is dropped. If the
				// same control also sits in another item's OtherControls, it scores 1 + 2 = 3 and
				// is kept. The Contains check skips codes already added, since distinct control
				// keys may share a code.
				if (parameterCount <= 1 || controls.Contains(control.Code))
					continue;

				// A null include list imposes no restriction.
				if ((customizableControls != null) && !customizableControls.Contains(code))
					continue;

				// Codes on the exclude list are dropped even when the include list allows them.
				if (nonCustomizableControls != null && nonCustomizableControls.Contains(code))
					continue;

				controls.Add(pair.Key.Code);
			}

			DeviceControlModifier GetDeviceControlModifiers()
			{
				try
				{
					// Any failure reading or parsing the query is caught below and treated as no
					// filter.
					var modifiersString = this.Request.Query.modifiers.Value as string;
					return modifiersString == null
						? DeviceControlExtensions.AllModifiers
						: modifiersString.GetDeviceControlModifiers();
				}
				catch
				{
					return DeviceControlExtensions.AllModifiers;
				}
			}

			void ScanDeviceControls(DeviceControlType deviceControlTypeToScan, ref PluginMode perspective, DeviceControlModifier targetModifiers, ref Dictionary<DeviceControl, int> allDeviceControls)
			{
				// Walks only the layout items of the given control type, adding their controls'
				// scores into the shared dictionary.
				var layoutItems = perspective.GetLayoutItems(deviceControlTypeToScan);
				foreach (var layoutItem in layoutItems)
				{
					var hasActionParameter = layoutItem.ActionParameter != null;
					// Default controls score 2 only when the item has an action parameter; other
					// controls always score 2.
					ProcessDeviceControls(layoutItem.DefaultControls, hasActionParameter, targetModifiers, ref allDeviceControls);
					ProcessDeviceControls(layoutItem.OtherControls, true, targetModifiers, ref allDeviceControls);
				}
			}

			void ProcessDeviceControls(DeviceControl[] deviceControls, bool hasParameter, DeviceControlModifier targetModifiers, ref Dictionary<DeviceControl, int> allDeviceControls)
			{
				foreach (var control in deviceControls)
				{
					// Needs exact equality, so a control whose modifiers merely include the
					// requested ones is not counted.
					if (targetModifiers != control.Modifiers)
						continue;

					// Controls not yet seen start from zero.
					var count = allDeviceControls.ContainsKey(control) ? allDeviceControls[control] : 0;
					allDeviceControls[control] = count + (hasParameter ? 2 : 1);
				}
			}

			// Codes are sent as their string forms.
			return Response.AsJson(controls.Select(c => c.ToString()).ToArray(), HttpStatusCode.OK);
		}
	}
}
