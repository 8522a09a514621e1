/*
 * Builds an HTML page that lists, for the current device, every plugin's commands and adjustments,
 * with the device control each one is assigned to, then opens it. The plugin loop walks each mode,
 * or each submode of a mode. Per mode it calls DumpModeActions, which adds a table-of-contents
 * entry and a heading. DumpModeActions2 then adds one table per action group, once for commands
 * and once for adjustments. All of them append to the shared toc and html strings. The result is
 * merged into an embedded template and written, with its stylesheets, to a temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Zalbevan
{
	public static class Experimental
	{
		public static void ListAllActions(
			ZalbevanDeviceManager deviceManager,
			PluginManager pluginManager,
			LayoutManager layoutManager,
			bool showOnlyAssignedActions)
		{
			try
			{
				var deviceType = deviceManager.GetCurrentDevice();
				// Only Vega and Rogue devices are handled; any other type logs a warning and no
				// page is made.
				if (deviceType != DeviceType.Vega && deviceType != DeviceType.Rogue)
				{
					Tracer.Warning($"device not supported: {deviceType}");
					return;
				}

				// toc gathers the nested link list and html the page body; the local functions
				// below append to both, and toc is put in front of the body once the loops end.
				var toc = "";
				var title = (showOnlyAssignedActions ? "Assigned" : "All") + " Zalbevan Commands and Adjustments (" + deviceType.GetDisplayName() + ")";
				var html = "";
				foreach (var plugin in pluginManager.Plugins)
				{
					// Spaces become underscores to form anchor ids; mode anchors extend it, so
					// plugin "Capture One" with mode "Edit" and submode "Raw" gives
					// "Capture_One_Edit_Raw".
					var pluginId = plugin.Name.Replace(' ', '_');
					toc += "<li><a href='#" + pluginId + "'>" + plugin.Name + " Plugin</a></li><ul>";
					html += "<h2 id='" + pluginId + "'><a href='#pagetop'>" + plugin.Name + " plugin</a></h2>";

					foreach (var pluginMode in plugin.Modes)
					{
						// A mode without submodes gets one section; a mode with submodes gets one
						// section per submode and none of its own.
						if (pluginMode.HasSubModes == false)
							DumpModeActions(null, pluginMode.DisplayName + " mode", pluginId + "_" + pluginMode.Name);
						else
						{
							foreach (var submode in pluginMode.GetSubModes())
								DumpModeActions(submode, pluginMode.DisplayName + " mode, " + submode.DisplayName + " submode", pluginId + "_" + pluginMode.Name + "_" + submode.Name);
						}

						void DumpModeActions(PluginMode pluginSubMode, string pluginModeTitle, string pluginModeId)
						{
							toc += "<li><a href='#" + pluginModeId + "'>" + pluginModeTitle + "</a></li>";
							html += "<h3 id='" + pluginModeId + "'><a href='#" + pluginId + "'>" + pluginModeTitle + "</a></h3>";
							// Each section lists commands first, then adjustments, both under the
							// section's anchor.
							DumpModeActions2(plugin, pluginMode, pluginSubMode, DeviceControlType.Command, pluginModeId);
							DumpModeActions2(plugin, pluginMode, pluginSubMode, DeviceControlType.Adjustment, pluginModeId);
						}
					}

					toc += "</ul>";
				}

				// Each plugin's mode entries are already wrapped in their own inner list, so the
				// whole contents become a two-level list.
				html = "<ul>" + toc + "</ul>" + html;

				using (var directory = new TemporaryDirectory())
				{
					var assembly = Assembly.GetExecutingAssembly();
					assembly.ExtractFileToDirectory("Zalbevan.Payload.html.github-gist.css", directory.DirectoryPath);
					assembly.ExtractFileToDirectory("Zalbevan.Payload.html.normalize.css", directory.DirectoryPath);
					assembly.ExtractFileToDirectory("Zalbevan.Payload.html.pdf.css", directory.DirectoryPath);
					// The template's {{body}} and {{title}} markers are replaced; the three
					// stylesheets are extracted next to the page, in the same folder.
					var template = assembly.ReadTextFile("Zalbevan.Payload.html.template.htm");
					html = template.Replace("{{body}}", html).Replace("{{title}}", title);
					var filePath = directory.MakeFilePath("AllZalbevanActions.html");
					File.WriteAllText(filePath, html);
					// Process.Start may return null, hence the conditional call; waiting for input
					// idle applies only when a process object comes back.
					Process.Start(filePath)?.WaitForInputIdle();
					// The pause keeps the folder in place for a while after the page is opened,
					// before the using block disposes the temporary directory.
					Thread.Sleep(2000);
				}

				void DumpModeActions2(Plugin plugin, PluginMode pluginMode, PluginMode pluginSubMode, DeviceControlType controlType, string pluginModeId)
				{
					var controlTitle = DeviceControlType.Command == controlType ? "Commands" : "Adjustments";

					var pluginActions = plugin.Actions;
					if (pluginActions == null)
						return;

					// A submode's own layout items are used when there is one, otherwise the
					// mode's; only plugin actions named by those items are listed.
					var actionInfos = pluginSubMode != null ? pluginSubMode.GetLayoutItems(controlType) : pluginMode.GetLayoutItems(controlType);
					var actionNames = actionInfos.Select(l => l.ActionName).Distinct();
					var actions = pluginActions.Where(a => actionNames.Contains(a.Name));
					// The submode name is null for modes without submodes, so the layout is looked
					// up by mode alone.
					var deviceLayout = layoutManager.GetDeviceLayout(deviceType, plugin.Name, pluginMode.Name, pluginSubMode?.Name) as DeviceLayout1;

					// Groups are sorted by name and actions within a group by display name; group
					// names are matched without regard to case.
					foreach (var groupName in actions.Select(a => a.GroupName).Distinct().OrderBy(g => g))
					{
						var list = new List<Tuple<string, string>>();
						foreach (var actionToAdd in actions.Where(a => a.GroupName.EqualsNoCase(groupName)).OrderBy(a => a.DisplayName))
						{
							// Commands named "Reset" get no row of their own; adjustments that
							// have a reset get " + Reset" added to their name instead.
							if (DeviceControlType.Command == controlType && actionToAdd.DisplayName.EqualsNoCase("Reset"))
								continue;

							// Expand action parameters
							if (actionToAdd.HasParameter)
							{
								// The plugin's stored values are tried first and the found values
								// used only when those are null or empty; if both give null the
								// action gets no row.
								var parameterValues = plugin.GetActionParameterValues(actionToAdd.Name);
								if (parameterValues == null || parameterValues.Length == 0)
									parameterValues = plugin.FindActionParameterValues(actionToAdd.Name);
								if (parameterValues != null)
								{
									parameterValues = parameterValues.OrderBy(p => p.DisplayName).ToArray();
									foreach (var parameterValue in parameterValues)
										AddAction(actionToAdd, parameterValue.Value, $"{actionToAdd.DisplayName} ({parameterValue.DisplayName})");
								}
							}
							else
								AddAction(actionToAdd, null, actionToAdd.DisplayName);
						}

						// A group whose rows were all filtered out gets no heading or table.
						if (list.Count > 0)
						{
							html += "<h4><a href='#" + pluginModeId + "'>" + controlTitle + " / " + groupName + "</a></h4>\n";
							html += "<table><tr><th width='600' style='text-align:left;'>Action Name</th><th style='text-align:left;'>Zalbevan Control</th></tr>\n";
							foreach (var pair in list)
								html += "<tr><td>" + pair.Item1 + "</td><td>" + pair.Item2 + "</td></tr>\n";
							html += "</table>";
						}

						void AddAction(PluginAction actionToAdd, string parameterValue, string displayName)
						{
							if (DeviceControlType.Adjustment == controlType && actionToAdd.HasReset)
								displayName += " + Reset";
							var assignedControl = GetActionDeviceControl(actionToAdd.Name, parameterValue);
							// Rows without an assigned control are dropped only when just assigned
							// actions are wanted.
							if (String.IsNullOrEmpty(assignedControl) == false || showOnlyAssignedActions == false)
								list.Add(Tuple.Create(displayName, assignedControl));
						}

						string GetActionDeviceControl(string actionName, string actionParameter)
						{
							DeviceControl actionDeviceControl = null;
							// Returning false from the callback stops the walk at the first item
							// with this action name (case ignored). An item with no parameter
							// matches any parameter, and one with a parameter must equal it. No
							// match gives an empty control name.
							deviceLayout.ForEachItem((deviceControl, deviceLayoutItem) =>
							{
								if (deviceLayoutItem.ActionName.EqualsNoCase(actionName))
								{
									if (deviceLayoutItem.ActionParameter?.Equals(actionParameter) ?? true)
									{
										actionDeviceControl = deviceControl;
										return false;
									}
								}
								return true;
							});
							return actionDeviceControl?.DisplayName ?? "";
						}
					}
				}
			}
			catch (Exception exc)
			{
				// Any failure along the way is traced and the method returns without opening a
				// page.
				Tracer.Trace("Cannot open develop preset list", exc);
			}
		}
	}
}
