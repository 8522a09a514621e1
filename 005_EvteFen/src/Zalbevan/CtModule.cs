/*
 * Exposes a Nancy HTTP API under /plugins for browsing a plugin's mode tree, listing its command
 * and adjustment actions by group, and creating, reading, updating and deleting touch pages of a
 * device layout. Each handler passes Nancy's captured route parameters, as a dynamic object,
 * unchanged to IRestApiContext, which resolves the plugin, mode and submode. The action routes
 * walk the submode's layout items through EnumActions, which expands each parameterised action
 * into one callback per parameter value. The touch-page routes resolve a DeviceLayout2 for a fixed
 * device type and forward to it, serialising whatever comes back, including null when no layout is
 * found.
 */
using System;
using System.Collections.Generic;
using Nancy;
using Nancy.ModelBinding;
using Tracer = Zalbevan.Tracer;
using DeviceType = Zalbevan.DeviceType;

namespace Zalbevan
{
    public class CtModule : NancyModule
    {
        /// <summary>
        /// Shared by every handler: it resolves plugin objects from route parameters and supplies
        /// the layout manager.
        /// </summary>
        private readonly IRestApiContext _restApiContext;

        /// <summary>
        /// The base path prefixes every route below, so "/{pluginId}/modes" is served at
        /// /plugins/{pluginId}/modes.
        /// </summary>
        public CtModule(IRestApiContext restApiContext) : base("/plugins")
        {
            _restApiContext = restApiContext;

            Get["/{pluginId}/modes"] = parameters => this.GetPluginModes(parameters);

            // Commands and adjustments share their handlers, and only DeviceControlType differs;
            // it selects which layout items of the submode EnumActions walks.
            Get["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/commands/groups"] = parameters => this.GetPluginActionGroups(parameters, DeviceControlType.Command);
            Get["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/adjustments/groups"] = parameters => this.GetPluginActionGroups(parameters, DeviceControlType.Adjustment);

            // Unlike the groups routes, these take the group to list from the groupId query-string
            // value, not from the path.
            Get["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/commands"] = parameters => this.GetPluginActionsForGroup(parameters, DeviceControlType.Command);
            Get["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/adjustments"] = parameters => this.GetPluginActionsForGroup(parameters, DeviceControlType.Adjustment);

            Get["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/touchpages"] = parameters => this.GetTouchPages(parameters);
            Post["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/touchpages"] = parameters => this.AddTouchPage(parameters);
            Get["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/touchpages/{pageId}"] = parameters => this.GetTouchPage(parameters);
            Put["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/touchpages/{pageId}"] = parameters => this.UpdateTouchPage(parameters);
            Delete["/{pluginId}/modes/{pluginModeId}/submodes/{pluginSubModeId}/touchpages/{pageId}"] = parameters => this.DeleteTouchPage(parameters);
        }

        /// <summary>
        /// JSON shape of one action group; its only caller sets GroupId and DisplayName both to the
        /// group name and leaves IconId null.
        /// </summary>
        class CtActionGroup
        {
            public string GroupId { get; set; }
            public string DisplayName { get; set; }
            public string IconId { get; set; }

            public CtActionGroup(string groupId, string displayName, string iconId)
            {
                this.GroupId = groupId;
                this.DisplayName = displayName;
                this.IconId = iconId;
            }
        }

        /// <summary>
        /// ActionId carries the encoded name built in GetPluginActionsForGroup, so a parameterised
        /// action gets one entry per parameter value.
        /// </summary>
        class CtAction
        {
            public string ActionId { get; set; }
            public string DisplayName { get; set; }
            public string GroupName { get; set; }
            public string IconId { get; set; }

            public CtAction(string actionId, string displayName, string groupName, string iconId)
            {
                this.ActionId = actionId;
                this.DisplayName = displayName;
                this.GroupName = groupName;
                this.IconId = iconId;
            }
        }

        /// <summary>
        /// SubModes starts as an empty list so ProcessMode can append children into it while
        /// building the tree.
        /// </summary>
        class CtMode
        {
            public string Name { get; }
            public string DisplayName { get; }
            public List<CtMode> SubModes { get; } = new List<CtMode>();

            public CtMode(PluginMode pluginMode)
            {
                this.Name = pluginMode.Name;
                this.DisplayName = pluginMode.DisplayName;
            }
        }

        private DeviceType GetDeviceType()
        {
            return DeviceType.DeviceType12;
        }

        /// <summary>
        /// Because the argument is dynamic, these calls bind at runtime, which is why callers cast
        /// their results with "as".
        /// </summary>
        private Plugin GetPlugin(dynamic parameters)
        {
            return _restApiContext.GetPlugin(parameters);
        }

        private PluginMode GetPluginMode(dynamic parameters)
        {
            return _restApiContext.GetPluginMode(parameters);
        }

        private PluginMode GetPluginSubMode(dynamic parameters)
        {
            return _restApiContext.GetPluginSubMode(parameters);
        }

        private Response GetPluginModes(dynamic parameters)
        {
            var deviceType = this.GetDeviceType();
            var plugin = this.GetPlugin(parameters) as Plugin;
            var rootModes = new List<CtMode>();

            // Recursive: it builds the node, fills its SubModes from the plugin mode's children,
            // then appends the node to the list it was given, so each list keeps the order that
            // Modes or GetSubModes yields.
            CtMode ProcessMode(PluginMode pluginMode, List<CtMode> subModes)
            {
                var mode = new CtMode(pluginMode);

                foreach (var sub in pluginMode.GetSubModes())
                {
                    ProcessMode(sub, mode.SubModes);
                }
                subModes.Add(mode);
                return mode;
            }

            foreach (var pluginMode in plugin.Modes)
            {
                ProcessMode(pluginMode, rootModes);
            }

            return this.Response.AsJson(rootModes);
        }

        private DeviceLayout2 GetDeviceLayout(dynamic parameters)
        {
            var deviceType = this.GetDeviceType();
            var plugin = this.GetPlugin(parameters) as Plugin;
            var pluginMode = this.GetPluginMode(parameters) as PluginMode;
            var pluginSubMode = this.GetPluginSubMode(parameters) as PluginMode;

            // The null-conditional accesses pass a null name to the layout manager when plugin,
            // mode or submode does not resolve, instead of throwing here.
            return this._restApiContext.GetLayoutManager().GetDeviceLayout(deviceType, plugin?.Name, pluginMode?.Name, pluginSubMode?.Name) as DeviceLayout2;
        }

        private Response GetPluginActionGroups(dynamic parameters, DeviceControlType deviceControlType)
        {
            // Keyed by group name to drop duplicates: three actions in group "A" and one in "B"
            // give two entries, serialised as a JSON object whose keys are the group names.
            var groups = new Dictionary<string, CtActionGroup>();

            this.EnumActions(parameters, deviceControlType, new Action<PluginAction, PluginActionParameter>((pluginAction, pluginActionParameter) =>
            {
                // A parameter's group name takes precedence over its action's, so the values of
                // one action can fall into different groups.
                var groupName = pluginActionParameter != null ? pluginActionParameter.GroupName : pluginAction.GroupName;
                if (!groups.ContainsKey(groupName))
                {
                    var ctGroup = new CtActionGroup(groupName, groupName, null);
                    groups[groupName] = ctGroup;
                }
            }));

            return this.Response.AsJson(groups);
        }

        private Response GetPluginActionsForGroup(dynamic parameters, DeviceControlType deviceControlType)
        {
            // Value is read from the ?groupId= query argument; "as string" leaves it null when the
            // value is missing or not a string.
            var groupId = Request.Query.groupId.Value as string;

            var actions = new Dictionary<string, CtAction>();
            this.EnumActions(parameters, deviceControlType, new Action<PluginAction, PluginActionParameter>((pluginAction, pluginActionParameter) =>
            {
                var groupName = pluginActionParameter != null ? pluginActionParameter.GroupName : pluginAction.GroupName;
                if (groupName.EqualsNoCase(groupId))
                {
                    // Example: action "Volume" with parameter value "Up" gives "Volume___Up",
                    // while an action without a parameter keeps its plain name; because the
                    // dictionary is keyed on this, a repeated id keeps only the last action.
                    var encodedName = pluginActionParameter != null ? pluginAction.Name + "___" + pluginActionParameter.Value : pluginAction.Name;
                    // The parameter's display name is preferred and falls back to the action's
                    // when there is no parameter or its DisplayName is null.
                    var action = new CtAction(encodedName, pluginActionParameter?.DisplayName ?? pluginAction.DisplayName, groupName, null);
                    actions[encodedName] = action;
                }
            }));
            // Only the values are serialised, so this route returns a JSON array, whereas the
            // groups route returns an object.
            return this.Response.AsJson(actions.Values);
        }

        /// <summary>
        /// Resolves the plugin and submode, then, for each layout item of the requested control
        /// type, looks up the action by name and invokes the callback once per parameter value, or
        /// once with a null parameter when the action takes none.
        /// </summary>
        private void EnumActions(dynamic parameters, DeviceControlType deviceControlType, Action<PluginAction, PluginActionParameter> action)
        {
            var plugin = this.GetPlugin(parameters) as Plugin;

            void ProcessAction(string actionName)
            {
                var pluginAction = plugin.Actions.ByName(actionName);
                if (pluginAction == null)
                {
                    // An action name with no match is logged and skipped, so the remaining layout
                    // items are still processed.
                    Tracer.Warning($"Unknown action '{actionName}'");
                    return;
                }

                if (pluginAction.HasParameter)
                {
                    // A parameterised action with no parameter values produces no callback at all.
                    var allActionParameterValues = plugin.GetActionParameterValues(actionName);
                    foreach (var parameterValue in allActionParameterValues)
                    {
                        action(pluginAction, parameterValue);
                    }
                }
                else
                {
                    action(pluginAction, null);
                }
            }

            var pluginSubMode = this.GetPluginSubMode(parameters) as PluginMode;
            var layoutItems = pluginSubMode.GetLayoutItems(deviceControlType);
            foreach (var layoutItem in layoutItems)
            {
                ProcessAction(layoutItem.ActionName);
            }
        }

        private Response GetTouchPages(dynamic parameters)
        {
            var deviceLayout = this.GetDeviceLayout(parameters) as DeviceLayout2;
            var pages = deviceLayout?.GetTouchPages();
            return this.Response.AsJson(pages);
        }

        private Response AddTouchPage(dynamic parameters)
        {
            var deviceLayout = this.GetDeviceLayout(parameters) as DeviceLayout2;
            // Bind maps the request body onto a DeviceLayout2TouchPage; only DisplayName and
            // IconId are passed on when adding.
            var page = this.Bind<DeviceLayout2TouchPage>();
            var newPage = deviceLayout?.AddTouchPage(page?.DisplayName, page?.IconId);

            return this.Response.AsJson(newPage);
        }

        private string GetPageId(dynamic parameters)
        {
            // The pageId capture is read from the route; "as string" yields null when its Value is
            // not a string.
            dynamic pageIdTerm = parameters.pageId;
            return pageIdTerm?.Value as string;
        }

        private Response GetTouchPage(dynamic parameters)
        {
            var deviceLayout = this.GetDeviceLayout(parameters) as DeviceLayout2;
            var pageId = this.GetPageId(parameters) as string;
            var page = deviceLayout?.GetTouchPage(pageId);
            return this.Response.AsJson(page);
        }

        private Response UpdateTouchPage(dynamic parameters)
        {
            var deviceLayout = this.GetDeviceLayout(parameters) as DeviceLayout2;
            var pageId = this.GetPageId(parameters) as string;
            var page = this.Bind<DeviceLayout2TouchPage>();
            // Unlike adding, updating also forwards the bound ActionIds to the layout.
            var editedPage = deviceLayout?.UpdateTouchPage(pageId, page?.DisplayName, page?.IconId, page?.ActionIds);

            return this.Response.AsJson(editedPage);
        }

        private Response DeleteTouchPage(dynamic parameters)
        {
            var deviceLayout = this.GetDeviceLayout(parameters) as DeviceLayout2;
            var pageId = this.GetPageId(parameters) as string;
            deviceLayout?.DeleteTouchPage(pageId);

            // The empty string converts to a Nancy Response and is returned whether or not a
            // layout was found.
            return string.Empty;
        }
    }
}
