/*
 * Serves read-only HTTP GET routes under "/plugins" for listing plugins, checking whether a plugin
 * is supported, reading action parameters and their groups, listing modes and submodes, and
 * working out which device controls of a mode's layout need modifiers. Most routes resolve the
 * plugin or mode from the route values through the injected context, then return either the full
 * objects or only names, depending on IncludeDetails. The layout route counts how often each
 * device control appears across every DeviceControlType, using ProcessLayoutItems and
 * ProcessDeviceControls, which share one tuple passed by ref. It then drops controls that appear
 * only once unless they are listed as needing a modifier.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Zalbevan;

    using Nancy;

    public class PluginsModule : NancyModule
    {
        /// <summary>
        /// Fetches the mode's layout items for one control type. Default controls are weighted as
        /// having a parameter only when the item has an ActionParameter, while other controls are
        /// always weighted that way.
        /// </summary>
        private static void ProcessLayoutItems(DeviceControlType deviceControlTypeToScan, ref (PluginMode pluginMode, DeviceControlModifier deviceControlModifiers, Dictionary<DeviceControl, Int32> allControls) arg)
        {
            var pluginModeLayoutItems = arg.pluginMode.GetLayoutItems(deviceControlTypeToScan);
            foreach (var item in pluginModeLayoutItems)
            {
                var itemHasParameter = item.ActionParameter != null;
                ProcessDeviceControls(item.DefaultControls, itemHasParameter, ref arg);
                ProcessDeviceControls(item.OtherControls, true, ref arg);
            }
        }

        /// <summary>
        /// Adds 2 to a control's count when it has a parameter and 1 otherwise, so a control seen
        /// once as a plain default control and once as another control totals 1 + 2 = 3.
        /// </summary>
        private static void ProcessDeviceControls(DeviceControl[] deviceControls, Boolean hasParameter, ref (PluginMode pluginMode, DeviceControlModifier deviceControlModifiers, Dictionary<DeviceControl, Int32> allControls) arg)
        {
            foreach (var deviceControl in deviceControls)
            {
                // Exact equality, not a flag subset test: a control whose modifiers are only Touch
                // is skipped when the request asks for Touch plus ActionParameter.
                if (arg.deviceControlModifiers != deviceControl.Modifiers)
                {
                    continue;
                }

                // A control not yet in the dictionary starts from 0.
                var count = arg.allControls.ContainsKey(deviceControl) ? arg.allControls[deviceControl] : 0;
                arg.allControls[deviceControl] = count + (hasParameter ? 2 : 1);
            }
        }

        public PluginsModule(IRestApiContext restApiContext)
            : base("/plugins")
        {
            // Plugins are filtered for the last seen device, and the cast to Object lets the two
            // Select results of different element types share one conditional expression.
            this.Get(String.Empty, (parameters) =>
            {
                var deviceType = restApiContext.GetDeviceManager().GetLastSeenDevice();
                var plugins = restApiContext.GetPluginManager().GetPlugins(deviceType);

                return this.Response.AsJson(this.IncludeDetails() ? (Object)plugins.Select(p => p.Info) : plugins.Select(p => p.Name));
            });

            this.Get("{pluginIdOrName}", parameters =>
            {
                var plugin = (Plugin)restApiContext.GetPluginFromParameters(parameters);
                // If no plugin is resolved, the null-conditional access makes the response
                // serialize null.
                return this.Response.AsJson(this.IncludeDetails() ? (Object)plugin?.Info : plugin?.Name);
            });

            this.Get("{pluginIdOrName}/support", parameters =>
            {
                var plugin = (Plugin)restApiContext.GetPluginFromParameters(parameters);
                // Support is judged by the local IsPluginSupported function defined at the end of
                // this constructor.
                return this.Response.AsJson(IsPluginSupported(plugin));
            });

            this.Get("{pluginIdOrName}/actions/{actionNameOrDisplayName}", parameters =>
            {
                var plugin = restApiContext.GetPluginFromParameters(parameters) as Plugin;
                var actionName = parameters.actionNameOrDisplayName.Value as String;
                // Parameters are requested for DeviceType.All rather than the last seen device,
                // and are passed to Translate before being serialized.
                var actionParameters = plugin.GetActionParameters(actionName, DeviceType.All);

                restApiContext.Translate(plugin, actionParameters);

                return this.Response.AsJson(actionParameters);
            });

            this.Get("{pluginIdOrName}/actions/{actionNameOrDisplayName}/groups", parameters =>
            {
                var plugin = restApiContext.GetPluginFromParameters(parameters) as Plugin;
                var actionName = parameters.actionNameOrDisplayName.Value as String;
                var parameterGroups = plugin.GetActionParameterGroups(actionName);

                Tracer.Trace($"The action has {parameterGroups.Length} parameter groups");

                return this.Response.AsJson(parameterGroups);
            });

            this.Get("{pluginIdOrName}/actions/{actionNameOrDisplayName}/groups/{parameterGroup}", parameters =>
            {
                var plugin = restApiContext.GetPluginFromParameters(parameters) as Plugin;
                var actionName = parameters.actionNameOrDisplayName.Value as String;
                var parameterGroup = parameters.parameterGroup.Value as String;
                var parameterValues = plugin.GetActionParameterValues(actionName, parameterGroup);

                Tracer.Trace($"Found {parameterValues.Length} parameter values in group '{parameterGroup}'");

                restApiContext.Translate(plugin, parameterValues);

                return this.Response.AsJson(parameterValues);
            });

            this.Get("{pluginIdOrName}/modes", parameters =>
            {
                var plugin = (Plugin)restApiContext.GetPluginFromParameters(parameters);
                // Only customizable modes are listed.
                var modes = plugin.Modes.Where((m) => m.IsCustomizable);

                return this.Response.AsJson(this.IncludeDetails() ? (Object)modes : modes.Select(m => m.Name));
            });

            this.Get("{pluginIdOrName}/modes/{modeNameOrDisplayName}/details", parameters =>
            {
                var mode = (PluginMode)restApiContext.GetPluginModeFromParameters(parameters);

                return this.Response.AsJson(this.IncludeDetails() ? (Object)mode : mode?.Name);
            });

            this.Get("{pluginIdOrName}/modes/{parentModeNameOrDisplayName}/submodes", parameters =>
            {
                var parentMode = (PluginMode)restApiContext.GetPluginModeFromParameters(parameters);
                // A parent without submodes is returned as a one-element sequence containing
                // itself, so callers always get a list.
                var modes = parentMode.HasSubModes ? parentMode.GetSubModes().Where(m => m.IsCustomizable) : parentMode.Yield();

                return this.Response.AsJson(this.IncludeDetails() ? (Object)modes : modes.Select(m => m.Name));
            });

            this.Get("{pluginIdOrName}/modes/{modeNameOrDisplayName}", parameters =>
            {
                // The Try lookup is used first, and the regular lookup only runs when it yields
                // null.
                var mode = (PluginMode)restApiContext.TryGetPluginModeFromParameters(parameters) ?? (PluginMode)restApiContext.GetPluginModeFromParameters(parameters);

                return this.Response.AsJson(this.IncludeDetails() ? (Object)mode : mode?.Name);
            });

            this.Get("{pluginIdOrName}/modes/{modeNameOrDisplayName}/layout", parameters =>
            {
                var deviceControlModifiers = this.GetDeviceControlModifiersFromRequestQuery();

                // Resolution, SecondaryControls or TouchActionVariation each imply
                // ActionParameter, so a request for Resolution becomes Resolution plus
                // ActionParameter, and controls must match that combined value exactly.
                if ((deviceControlModifiers & DeviceControlModifier.Resolution) > 0 ||
                    (deviceControlModifiers & DeviceControlModifier.SecondaryControls) > 0 ||
                    (deviceControlModifiers & DeviceControlModifier.TouchActionVariation) > 0)
                {
                    deviceControlModifiers |= DeviceControlModifier.ActionParameter;
                }

                var plugin = (Plugin)restApiContext.GetPluginFromParameters(parameters);
                var mode = restApiContext.GetPluginModeFromParameters(parameters, plugin);

                var allControls = new Dictionary<DeviceControl, Int32>();

                (PluginMode pluginMode, DeviceControlModifier deviceControlModifiers, Dictionary<DeviceControl, Int32> allControls) scanState = (mode, deviceControlModifiers, allControls);

                // Every value of DeviceControlType is scanned, each adding to the same dictionary
                // through the shared tuple.
                foreach (DeviceControlType deviceControlType in Enum.GetValues(typeof(DeviceControlType)))
                {
                    ProcessLayoutItems(deviceControlType, ref scanState);
                }

                // The removal below lowers this entry's count by 2, so if it was counted once with
                // a parameter it drops to 0 and is later skipped.
                var layoutHasDevicesControls = allControls.ContainsKey(DeviceControl.DeviceControls);

                if (layoutHasDevicesControls)
                {
                    // Remove the count of the above duplicated mappings.
                    allControls[DeviceControl.DeviceControls] -= 2;
                }

                // This sum counts appearances weighted by 1 or 2, not distinct controls.
                Tracer.Trace($"The mode's layout is comprised of {allControls.Values.Sum()} that can support at least one modifier (e.g., ActionParameter, Touch, Rotate, or XYDiff)");

                foreach (DeviceControlCode deviceControlType in Enum.GetValues(typeof(DeviceControlCode)))
                {
                    // Codes whose names are empty or begin with a double underscore are skipped.
                    if (String.IsNullOrEmpty(deviceControlType.ToString()) || deviceControlType.ToString().StartsWith("__"))
                    {
                        continue;
                    }
                    // Codes with no details for the requested modifier set are skipped.
                    if (!DeviceControlDetails.TryGetDeviceControlDetails((DeviceControlCode)deviceControlType, deviceControlModifiers, out var deviceControlInfo))
                    {
                        continue;
                    }

                    // TryGetValue leaves the count at 0 when the control is absent, which sends it
                    // to the skip below.
                    allControls.TryGetValue(deviceControlInfo.DeviceControl, out var deviceControlCount);

                    if (deviceControlCount == 0)
                    {
                        continue;
                    }

                    // A count of 1, such as a single default control without a parameter, leads to
                    // removal unless the control is listed as having mandatory modifiers; only
                    // controls reached through some DeviceControlCode are pruned here, and any
                    // others stay regardless of count.
                    if (deviceControlCount >= 2)
                    {
                        // This control appears at least twice in the layout, implying that it has more than one variation,
                        // i.e., it supports or requires at least one modifier.
                    }
                    else if (!DeviceControlDetails.DefaultDeviceControlsWithMandatoryModifiers.Contains(deviceControlInfo.DeviceControl))
                    {
                        // This control does not require a modifier, remove it from the list.
                        allControls.Remove(deviceControlInfo.DeviceControl);
                    }
                }

                Tracer.Trace($"Of those controls, {allControls.Count()} controls are supported or are required by the plugin's parameters or layout.");

                // Only the remaining control keys are returned, without their counts.
                return this.Response.AsJson(allControls.Keys);
            });

            // Checks the plugin against the last seen device each time it is called.
            Boolean IsPluginSupported(Plugin plugin) =>
                restApiContext.GetPluginManager().IsPluginSupportedByDevice(plugin, restApiContext.GetDeviceManager().GetLastSeenDevice());
        }

        /// <summary>
        /// Reads the "modifiers" query value; a missing or non-string value gives None, and any
        /// exception from parsing is logged as a warning and also gives None, so the layout route
        /// never fails on a bad query.
        /// </summary>
        private DeviceControlModifier GetDeviceControlModifiersFromRequestQuery()
        {
            try
            {
                return (this.Request.Query.modifiers.Value is String modifiersString) ?
                    Zalbevan.DeviceControlExtensions.GetDeviceControlModifiers(modifiersString) :
                    DeviceControlModifier.None;
            }
            catch (System.Exception ex)
            {
                Tracer.Warning(ex, "Unexpected error while converting the 'modifiers' controls to a DeviceControlModifier value.");
                return DeviceControlModifier.None;
            }
        }
    }
}
