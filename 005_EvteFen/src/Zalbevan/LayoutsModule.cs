/*
 * Serves the /api/layouts HTTP endpoints for reading and changing which plugin action is bound to
 * a device button or encoder, and for importing and exporting layout profiles. The constructor
 * registers each route as a Nancy lambda that calls a local function; those functions capture
 * restApiContext and read the current Request when the route runs. Action routes share one
 * query-string parser, then query or update the layout manager and the plugin manager and answer
 * with JSON. Setting an encoder action can also bind a matching reset action to the button of the
 * same control. Profile routes share a second parser and return the layout manager's integer
 * result as text.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.ComponentModel;

using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json.Linq;

namespace Zalbevan
{
    /*! Module for WebApiService or restApiContext layout communication. */
    public class LayoutsModule : NancyModule
    {
        /// <summary>
        /// The base path prefixes every route below, so "/reset" is served at /api/layouts/reset.
        /// The local functions are declared after the route table but are only called when a
        /// request arrives, so the order is fine.
        /// </summary>
        public LayoutsModule(IRestApiContext restApiContext) : base("/api/layouts")
        {
            #region Actions
            // Clears the actions of every plugin, not just one.
            Get["/reset"] = parameters =>
            {
                return ResetActions();
            };

            // Clears one plugin's actions; the plugin id comes from the "plugin" query value.
            Get["/resetplugin"] = parameters =>
            {
                return ResetAction();
            };

            // Button and encoder routes differ only in the DeviceControlType they pass, which the
            // shared parser stamps onto the DeviceControl it builds.
            Get["/button/actions"] = parameters =>
            {
                return GetPluginActions(DeviceControlType.Button);
            };

            Get["/button/action"] = parameters =>
            {
                return GetAction(DeviceControlType.Button);
            };

            Put["/button/action"] = parameters =>
            {
                return SetAction(DeviceControlType.Button);
            };

            Get["/encoder/actions"] = parameters =>
            {
                return GetPluginActions(DeviceControlType.Encoder);
            };

            Get["/encoder/action"] = parameters =>
            {
                return GetAction(DeviceControlType.Encoder);
            };

            Put["/encoder/action"] = parameters =>
            {
                return SetAction(DeviceControlType.Encoder);
            };
            #endregion


            #region Profiles

            // Import is a GET and export is a PUT. Both take their arguments from the query
            // string, not the body.
            Get["/profile/plugins"] = parameters =>
            {
                return GetProfilePlugins();
            };

            Get["/profile/import"] = parameters =>
            {
                return ImportProfile();
            };

            Put["/profile/export"] = parameters =>
            {
                return ExportProfile();
            };

            #endregion

            #region Actions

            Response ResetActions()
            {
                restApiContext.GetLayoutManager().Reset(); // Reset all the actions
                return "";
            }

            Response ResetAction()
            {
                // No check is made here, so a missing "plugin" query value is passed on as null.
                string pluginId = Request.Query["plugin"].Value as string;

                restApiContext.GetLayoutManager().Reset(pluginId); // Reset only one plugin actions
                return "";
            }

            (DeviceType deviceType, string pluginId, string pluginModeId, string pluginSubModeId, DeviceControl deviceControl) GetParametersFromRequestQuery(DeviceControlType deviceControlType)
            {
                // device
                DeviceType deviceType = (Request.Query["device"].Value as string)?.GetDeviceType() ?? 0;

                // plugin
                string pluginId = Request.Query["plugin"].Value as string;

                // pluginmode
                string pluginModeId = Request.Query["pluginmode"].Value as string;

                // pluginsubmode
                string pluginSubModeId = Request.Query["pluginsubmode"].Value as string;

                // control
                DeviceControlCode controlCode = (Request.Query["control"].Value as string)?.GetDeviceControlCode() ?? 0;

                // modifier
                DeviceControlModifier controlModifiers = (Request.Query["modifier"].Value as string)?.GetDeviceControlModifiers() ?? 0;

                // Validate
                if (deviceType == 0 || string.IsNullOrEmpty(pluginId) || string.IsNullOrEmpty(pluginModeId) || string.IsNullOrEmpty(pluginSubModeId) || controlCode == 0)
                {
                    // An absent device, control or modifier value becomes 0 through the "?? 0"
                    // fallbacks. A zero device or control code, or any empty plugin, mode or
                    // submode string, rejects the request.
                    throw new ArgumentException();
                }

                // Sanity check
                if (StringExtensions.EqualsNoCase(pluginModeId, pluginSubModeId))
                {
                    // Runs after validation, so pluginsubmode must still be sent even when it only
                    // repeats the mode. For example, pluginmode=Edit and pluginsubmode=edit give a
                    // null submode.
                    pluginSubModeId = null;
                }

                DeviceControl deviceControl = new DeviceControl(controlCode, controlModifiers, deviceControlType);

                return (deviceType, pluginId, pluginModeId, pluginSubModeId, deviceControl);
            }

            Response GetPluginActions(DeviceControlType deviceControlType)
            {
                (DeviceType deviceType, string pluginId, string pluginModeId, string pluginSubModeId, DeviceControl deviceControl) = GetParametersFromRequestQuery(deviceControlType);

                PluginAction[] pluginActions = restApiContext.GetPluginManager().GetAvailableActionsForControl(pluginId, pluginModeId, pluginSubModeId, deviceControl);

                // A buttons is not allowed to do a reset
                if (DeviceControlType.Button == deviceControlType)
                {
                    // Keeps every action without a reset. Of those that have one, only the action
                    // named "@None" is kept.
                    pluginActions = pluginActions.Where(a => !a.HasReset || a.Name.EqualsNoCase("@None")).ToArray();
                }

                // Update the display names
                PopulatePluginActionDisplayNames(pluginActions, pluginId);

                return Response.AsJson(pluginActions);
            }

            Response GetAction(DeviceControlType deviceControlType)
            {
                (DeviceType deviceType, string pluginId, string pluginModeId, string pluginSubModeId, DeviceControl deviceControl) = GetParametersFromRequestQuery(deviceControlType);

                // A null result means no action is bound to this control, and the reply is an
                // empty body.
                DeviceLayout1Item control1Item = restApiContext.GetLayoutManager().GetActionForControl(deviceType, pluginId, pluginModeId, pluginSubModeId, deviceControl);
                if (control1Item == null)
                {
                    return ""; // Empty
                }

                // Whether the stored binding has a parameter decides which of the two result
                // classes is built.
                bool bHasActionParameter = !string.IsNullOrEmpty(control1Item.ActionParameter);

                Plugin plugin = restApiContext.GetPluginManager().GetPlugin(pluginId);
                // Get the plugin action
                PluginAction pluginAction = plugin.Actions.ByName(control1Item.ActionName); // May be null

                // Create a new action with parameters or not
                GetActionForControlWithoutParameters getActionForControlWithoutParameters = bHasActionParameter
                                                                                          ? (GetActionForControlWithoutParameters)new GetActionForControlWithParameters() // With parameters
                                                                                          : new GetActionForControlWithoutParameters(); // Without parameters

                // An action name the plugin no longer knows returns the object with all fields
                // unset. Only the class choice above is reflected in it.
                if(pluginAction == null)
                {
                    return Response.AsJson(getActionForControlWithoutParameters); // No more processing needed
                }

                // Parameter
                string parameterDisplayName = "";
                if (bHasActionParameter)
                {
                    // The parameter display name falls back in order: the plugin's own parameter
                    // display name, then "Reset" when the action name starts with "Reset"
                    // (ignoring case), then the action name. For example, "ResetZoom" with no
                    // known parameter shows "Reset". The same value is kept in
                    // parameterDisplayName so it can fill the "(%parameter%)" placeholder below.
                    PluginActionParameter pluginActionParameter = restApiContext.GetEvteFen().GetActionParameterValue(plugin, control1Item.ActionName, control1Item.ActionParameter);

                    ((GetActionForControlWithParameters)getActionForControlWithoutParameters).ParameterValue = control1Item.ActionParameter;
                    ((GetActionForControlWithParameters)getActionForControlWithoutParameters).ParameterDisplayName = parameterDisplayName = pluginActionParameter?.DisplayName ?? (control1Item.ActionName.StartsWithNoCase("Reset") ? "Reset" : control1Item.ActionName);
                    ((GetActionForControlWithParameters)getActionForControlWithoutParameters).ParameterGroupName = pluginActionParameter?.GroupName ?? "";
                }

                getActionForControlWithoutParameters.ActionName = control1Item.ActionName;
                // When there is no parameter, parameterDisplayName stays empty, so any
                // "(%parameter%)" placeholder is left in the text.
                getActionForControlWithoutParameters.ActionDisplayName = FixPluginActionValues(pluginAction.DisplayName ?? control1Item.ActionName, parameterDisplayName, pluginId);
                getActionForControlWithoutParameters.ActionGroupName = pluginAction.GroupName ?? ""; // Add the group name

                return Response.AsJson(getActionForControlWithoutParameters);
            }

            Response SetAction(DeviceControlType deviceControlType)
            {
                string requestBodyAsString = this.Request.Body.AsString();

                // The body must be a JSON object, or JObject.Parse throws. actionName and
                // actionParameter are read from it through dynamic member access.
                dynamic json = JObject.Parse(requestBodyAsString);

                string actionName = (string)json.actionName;
                string actionParameter = (string)json.actionParameter; // May be null

                if (string.IsNullOrEmpty(actionName))
                {
                    throw new ArgumentNullException("Action name required");
                }

                (DeviceType deviceType, string pluginId, string pluginModeId, string pluginSubModeId, DeviceControl deviceControl) = GetParametersFromRequestQuery(deviceControlType);

                // The encoder or button binding is written here, before the encoder lookup below.
                // A later "Adjustment not found" exception therefore leaves this binding already
                // stored.
                SetActionForControl(deviceControlType, actionName, deviceType, pluginId, pluginModeId, pluginSubModeId, deviceControl, actionParameter);

                if (DeviceControlType.Encoder == deviceControlType) // Does this encoder need a reset action?
                {
                    // The "?." gives a null action when the plugin itself is unknown, which leads
                    // to the same exception as an unknown action name.
                    PluginAction pluginAction = restApiContext.GetPluginManager().GetPlugin(pluginId)?.Actions.ByName(actionName); // May be null
                    if (pluginAction == null)
                    {
                        throw new ArgumentNullException("Adjustment not found");
                    }

                    // Also assign the reset action to the button of the same control
                    if (pluginAction.HasReset)
                    {
                        // The reset action is bound to the Button type of the same control code
                        // and modifiers, with the same parameter as the encoder action.
                        SetActionForControl(DeviceControlType.Button, pluginAction.GetResetActionName(), deviceType, pluginId, pluginModeId, pluginSubModeId, deviceControl, actionParameter);
                    }
                }

                // An empty Response with Nancy's default status signals success.
                return new Response();
            }

            void SetActionForControl(DeviceControlType deviceControlTypeToSet, string actionNameToSet, DeviceType deviceType, string pluginId, string pluginModeId, string pluginSubModeId, DeviceControl deviceControl, string actionParameter)
            {
                // Keeps the code and modifiers but swaps in the requested control type. This lets
                // one encoder control also address its button.
                DeviceControl actionControl = new DeviceControl(deviceControl.Code, deviceControl.Modifiers, deviceControlTypeToSet); // Branch the control to suit.

                restApiContext.GetLayoutManager().SetActionForControl(deviceType, pluginId, pluginModeId, pluginSubModeId, actionControl, actionNameToSet, actionParameter); // copy control to a suitable one
            }

            #region Functions to keep action values in order

            void PopulatePluginActionDisplayNames(PluginAction[] pluginActions, string pluginId)
            {
                _ = restApiContext.GetPluginManager().CurrentPlugin;

                foreach (PluginAction pluginAction in pluginActions)
                {
                    // A null parameter display name means only "(%applicationName%)" is
                    // substituted in the list view.
                    pluginAction.DisplayName = FixPluginActionValues(pluginAction.DisplayName, null, pluginId);
                }
            }

            // The placeholders include their parentheses. For example, "Open (%applicationName%)"
            // becomes "Open " followed by the plugin's display name, or "Open Editing software"
            // when the plugin is not found. Null or empty input is returned unchanged.
            string FixPluginActionValues(string displayName, string parameterDisplayName, string pluginId)
            {
                if (string.IsNullOrEmpty(displayName))
                {
                    return displayName;
                }

                // Application name
                if (displayName.Contains("(%applicationName%)"))
                {
                    Plugin plugin = restApiContext.GetPluginManager().GetPlugin(pluginId);
                    displayName = displayName.Replace("(%applicationName%)", plugin?.Info.DisplayName ?? "Editing software");
                }

                // Parameter
                if (!string.IsNullOrEmpty(parameterDisplayName))
                {
                    // An empty parameter display name skips this step, so the placeholder remains
                    // visible.
                    displayName = displayName.Replace("(%parameter%)", parameterDisplayName);
                }

                return displayName;
            }

            #endregion

            #endregion


            #region Profiles

            (string filepath, DeviceType deviceType, string[] pluginIds) GetParametersForProfilesRequest(bool checkPluginIds)
            {
                string filepath = Request.Query["filepath"].Value as string;

                DeviceType deviceType = (Request.Query["device"].Value as string)?.GetDeviceType() ?? 0; // device

                string[] pluginIds = (Request.Query["plugins"].Value as string).SplitCsv(',');

                // && binds tighter than ||, so the empty plugin list only fails the request when
                // checkPluginIds is true. A missing filepath or zero device always fails it.
                if (string.IsNullOrEmpty(filepath) || deviceType == 0 || checkPluginIds && (pluginIds.Length == 0))
                {
                    throw new ArgumentException("Invalid parameter");
                }

                return (filepath, deviceType, pluginIds);
            }

            Response GetProfilePlugins()
            {
                (string filepath, DeviceType deviceType, string[] _) = GetParametersForProfilesRequest(false); // Don't check pluginIds

                // The plugin ids come from the profile file itself; any "plugins" query value is
                // ignored by this route.
                string[] pluginIds = restApiContext.GetLayoutManager().GetProfilePlugins(filepath, deviceType);

                return Response.AsJson(pluginIds);
            }

            Response ImportProfile()
            {
                (string filepath, DeviceType deviceType, string[] pluginIds) = GetParametersForProfilesRequest(true); // Check if pluginIds is valid

                int result = restApiContext.GetLayoutManager().ImportProfile(filepath, deviceType, pluginIds);

                // The layout manager's code is sent as plain decimal text, with 0 meaning success.
                return string.Format("{0}", result); // 0 is success
            }

            Response ExportProfile()
            {
                (string filepath, DeviceType deviceType, string[] pluginIds) = GetParametersForProfilesRequest(true);

                int result = restApiContext.GetLayoutManager().ExportProfile(filepath, deviceType, pluginIds);

                return string.Format("{0}", result); // 0 is success
            }

            #endregion

        }

        #region Action class

        // Action without parameters
        private class GetActionForControlWithoutParameters
        {
            /// <summary>
            /// Serialized as the JSON body of a GET action request. ActionGroupName is "" rather
            /// than null when the plugin gives no group.
            /// </summary>
            public string ActionName { get; set; }
            public string ActionDisplayName { get; set; }
            public string ActionGroupName { get; set; }
        }

        // Action with parameters
        private class GetActionForControlWithParameters : GetActionForControlWithoutParameters
        {
            /// <summary>
            /// These fields are filled only when the stored binding carries a non-empty parameter
            /// and the plugin knows the action.
            /// </summary>
            public string ParameterValue { get; set; }
            public string ParameterDisplayName { get; set; }
            public string ParameterGroupName { get; set; }
        }

        #endregion
    }
}
