/*
 * Serves plugin data as JSON: the list of plugins, a tree of the customizable modes of one plugin,
 * and the button or adjustment actions of one mode. Routes set up in the constructor call private
 * builders, which find the plugin and mode from route parameters and send an empty body when
 * either is missing. Nested model classes copy only the plugin fields that are serialized. The
 * action list turns each action that takes a parameter into one entry per parameter value.
 */
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalbevan
{
    public class PluginsModule2 : BaseModule2
    {
        /// <summary>
        /// The copy constructor copies the name and display name but not SubModes, so the copy
        /// starts with an empty list; this lets a top-level mode be listed as its own only
        /// sub-mode.
        /// </summary>
        private class PluginModeModel
        {
            public String Name { get; }

            public String DisplayName { get; }

            public List<PluginModeModel> SubModes { get; } = new List<PluginModeModel>();

            public PluginModeModel(PluginMode pluginMode)
            {
                this.Name = pluginMode.Name;
                this.DisplayName = pluginMode.DisplayName;
            }

            public PluginModeModel(PluginModeModel pluginModeModel)
            {
                this.Name = pluginModeModel.Name;
                this.DisplayName = pluginModeModel.DisplayName;
            }
        }

        /// <summary>
        /// GroupNames holds each distinct group once, while Actions holds both plain actions and
        /// the expanded parameter values.
        /// </summary>
        private class PluginModeActionsModel
        {
            public String[] GroupNames { get; set; }

            public List<PluginActionModel> Actions { get; set; }
        }

        private class PluginActionModel
        {
            public String Name { get; }

            public String Parameter { get; }

            public String DisplayName { get; }

            public String GroupName { get; }

            public PluginActionModel(PluginAction pluginAction)
            {
                this.Name = pluginAction.Name;
                // Actions without a parameter get an empty Parameter rather than null.
                this.Parameter = "";
                this.DisplayName = pluginAction.DisplayName;
                this.GroupName = pluginAction.GroupName;
            }

            /// <summary>
            /// The name comes from the action, while the display and group names come from the
            /// parameter value.
            /// </summary>
            public PluginActionModel(String pluginActionName, PluginActionParameter pluginActionParameter)
            {
                this.Name = pluginActionName;
                this.Parameter = pluginActionParameter.Value;
                this.DisplayName = pluginActionParameter.DisplayName;
                this.GroupName = pluginActionParameter.GroupName;
            }
        }

        /// <summary>
        /// Paths are relative to the base path passed to the base class; the commands and
        /// adjustments routes share one builder and differ only by control type.
        /// </summary>
        public PluginsModule2(IRestApiContext restApiContext) : base(restApiContext, "/api2/plugins")
        {
            this.Get["/"] = (parameters) => {
                return GetPluginsResponse();
            };

            this.Get["/{pluginId}/modes"] = (parameters) =>
            {
                return GetPluginModesResponse(parameters);
            };

            this.Get["/{pluginId}/modes/{pluginModeId}/commands"] = (parameters) => {
                return GetPluginModeActionsResponse(parameters, DeviceControlType.Button);
            };

            this.Get["/{pluginId}/modes/{pluginModeId}/adjustments"] = (parameters) => {
                return GetPluginModeActionsResponse(parameters, DeviceControlType.Adjustment);
            };
        }

        private Response GetPluginsResponse()
        {
            return this.Response.AsJson(_pluginManager.Plugins.Select(p => p.Info));
        }

        private Response GetPluginModesResponse(dynamic parameters)
        {
            // A non-customizable mode is skipped along with its whole subtree. The model is added
            // to the caller's list before recursing, so the children attach to it. Example:
            // top-level B with customizable sub-mode C and non-customizable D yields B with
            // SubModes [C].
            void ProcessMode(PluginMode pluginMode, List<PluginModeModel> pluginSubModeModels, Boolean isTopLevel)
            {
                if (!pluginMode.IsCustomizable)
                    return;

                var pluginModeModel = new PluginModeModel(pluginMode);
                pluginSubModeModels.Add(pluginModeModel);

                var subModes = pluginMode.GetSubModes();

                // Only a top-level mode with no sub-modes gets a copy of itself, so every
                // top-level entry has at least one sub-mode; deeper leaves keep an empty list.
                if (isTopLevel && (subModes.Length == 0))
                {
                    pluginModeModel.SubModes.Add(new PluginModeModel(pluginModeModel));
                    return;
                }

                foreach (var subMode in subModes)
                {
                    ProcessMode(subMode, pluginModeModel.SubModes, false);
                }
            }

            var plugin = GetPlugin(parameters) as Plugin;

            // The empty string becomes a Response through Nancy's implicit conversion, giving an
            // empty body rather than an error status.
            if (plugin == null)
                return "";

            var pluginModeModels = new List<PluginModeModel>();

            foreach (var pluginMode in plugin.Modes)
            {
                ProcessMode(pluginMode, pluginModeModels, true);
            }

            return this.Response.AsJson(pluginModeModels);
        }

        private Response GetPluginModeActionsResponse(dynamic parameters, DeviceControlType deviceControlType)
        {
            var plugin = GetPlugin(parameters) as Plugin;
            var pluginMode = GetPluginMode(parameters) as PluginMode;

            if ((plugin == null) || (pluginMode == null))
            {
                return "";
            }

            PluginModeActionsModel pluginModeActionsModel = new PluginModeActionsModel();

            var pluginActions = _pluginManager.GetAvailableActionsForControl(plugin, pluginMode, deviceControlType, null);

            // Grouping and taking First keeps each group name once, in first-seen order: actions
            // in groups X, Y, X give ["X","Y"].
            pluginModeActionsModel.GroupNames = pluginActions.GroupBy(action => action.GroupName).Select(group => group.First().GroupName).ToArray();

            // Parameterless actions come first and expanded ones are appended after them, so
            // output order can differ from pluginActions; an action that takes a parameter is
            // never listed itself.
            pluginModeActionsModel.Actions = pluginActions.Where(action => !action.HasParameter).Select(action => new PluginActionModel(action)).ToList();

            foreach (var pluginActionWithParam in pluginActions.Where(action => action.HasParameter))
            {
                var pluginActionName = pluginActionWithParam.Name;

                // Every parameter value becomes its own entry with the same action name; an action
                // with no values adds nothing.
                var pluginActionModels = _evteFen.GetActionParameterValues(plugin, pluginActionName).
                    Select(parameter => new PluginActionModel(pluginActionName, parameter));

                pluginModeActionsModel.Actions.AddRange(pluginActionModels);
            }

            return this.Response.AsJson(pluginModeActionsModel);
        }
    }
}
