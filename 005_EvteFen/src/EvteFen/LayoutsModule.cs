/*
 * Exposes layout profile management over HTTP through Nancy routes. The routes reset or select a
 * profile, list the actions available to a button or encoder, read and write the action bound to a
 * control, and list, import or export the plugins of a profile. Local functions inside the
 * constructor hold the shared logic. GetActionsForControlParameters and GetProfileParameters read
 * and validate the query string, and GetPluginActionDisplayName fills in placeholders and then
 * translates names. Invalid input is reported by throwing ArgumentException from the route
 * handler. When an encoder is given an action that has a reset, the button form of the same
 * control also gets the reset action.
 */
extern alias v2;

namespace EvteFen
{
    using System;
    using System.Linq;

    using Zalbevan;
    using EvteFen;

    using Nancy;
    using Nancy.Extensions;
    using Nancy.ModelBinding;

    public class LayoutsModule : NancyModule
    {
        /// <summary>
        /// JSON response shape for a bound action with no parameter; instances start with all
        /// properties null and are filled in by GetActionForControl.
        /// </summary>
        private class GetActionForControlWithoutParameters
        {
            public String ActionName { get; set; }

            public String ActionDisplayName { get; set; }

            public String ActionGroupName { get; set; }
        }

        /// <summary>
        /// Chosen only when the stored layout item has a non-empty ActionParameter, so the three
        /// parameter fields appear in the JSON only in that case.
        /// </summary>
        private class GetActionForControlWithParameters : GetActionForControlWithoutParameters
        {
            public String ParameterValue { get; set; }

            public String ParameterDisplayName { get; set; }

            public String ParameterGroupName { get; set; }
        }

        /// <summary>
        /// Every route and helper is a local function or lambda that captures restApiContext and
        /// this.Request, so each call reads the query and body of the request currently being
        /// handled.
        /// </summary>
        public LayoutsModule(IRestApiContext restApiContext)
        {
            // Profile Management
            this.Get("/Layouts/Reset", _ =>
            {
                restApiContext.GetLayoutManager().Reset();
                // An empty string is converted by Nancy into an empty response with the default
                // success status.
                return "";
            });
            this.Get("/Layouts/SelectProfile", _ =>
            {
                // A missing ProfileId query value yields null, which is passed unchanged to the
                // Reset overload.
                var profileId = this.Request.Query[RestApiNames.ProfileId].Value as String;
                restApiContext.GetLayoutManager().Reset(profileId);
                return "";
            });

            (DeviceType deviceType, String pluginId, String pluginModeId, String pluginSubModeId, DeviceControl deviceControl) GetActionsForControlParameters(DeviceControlType deviceControlType)
            {
                var deviceTypeString = this.Request.Query[RestApiNames.DeviceType].Value as String;
                // A missing or unparsable device type both become DeviceType.None, which the check
                // below rejects.
                var deviceType = deviceTypeString == null ? DeviceType.None : DeviceTypeExtensions.ToDeviceType(deviceTypeString, DeviceType.None);
                var pluginId = this.Request.Query[RestApiNames.PluginId].Value as String;
                var pluginModeId = this.Request.Query[RestApiNames.PluginModeId].Value as String;
                var pluginSubModeId = this.Request.Query[RestApiNames.PluginSubModeId].Value as String;
                var deviceControlCodeString = this.Request.Query[RestApiNames.DeviceControlCode].Value as String;
                // A missing control code becomes DeviceControlCode.None and is rejected below.
                var deviceControlCode = deviceControlCodeString == null ? DeviceControlCode.None : DeviceControlExtensions.GetDeviceControlCode(deviceControlCodeString);
                var deviceControlModifiersString = this.Request.Query[RestApiNames.DeviceControlModifiers].Value as String;
                // Modifiers are optional: a missing value becomes DeviceControlModifier.None and
                // is never validated.
                var deviceControlModifiers = deviceControlModifiersString == null ? DeviceControlModifier.None : DeviceControlExtensions.GetDeviceControlModifiers(deviceControlModifiersString);

                // Each required value is checked in turn; the first that fails throws an
                // ArgumentException with no message.
                if (deviceType == DeviceType.None)
                {
                    throw new ArgumentException();
                }

                if (String.IsNullOrEmpty(pluginId))
                {
                    throw new ArgumentException();
                }

                if (String.IsNullOrEmpty(pluginModeId))
                {
                    throw new ArgumentException();
                }

                if (String.IsNullOrEmpty(pluginSubModeId))
                {
                    throw new ArgumentException();
                }

                if (deviceControlCode == DeviceControlCode.None)
                {
                    throw new ArgumentException();
                }

                // A sub-mode equal to the mode, ignoring case, is treated as no sub-mode. For
                // example, mode "Main" with sub-mode "main" is looked up with a null sub-mode.
                if (pluginModeId.EqualsNoCase(pluginSubModeId))
                {
                    pluginSubModeId = null;
                }

                // The control type comes from the route, not the query, so the same code and
                // modifiers address either the button or the encoder binding.
                var deviceControl = new DeviceControl(deviceControlCode, deviceControlModifiers, deviceControlType);

                return (deviceType, pluginId, pluginModeId, pluginSubModeId, deviceControl);
            }

            Response GetActionsForControl(DeviceControlType deviceControlType)
            {
                var (deviceType, pluginId, pluginModeId, pluginSubModeId, deviceControl) = GetActionsForControlParameters(deviceControlType);
                var pluginActions = restApiContext.GetPluginManager().GetAvailableActionsForControl(pluginId, pluginModeId, pluginSubModeId, deviceControl, deviceType);

                // Buttons only get actions without a reset
                if (deviceControlType == DeviceControlType.Button)
                {
                    // Buttons cannot use actions that carry a reset, except the generic no-action
                    // entry, which is kept even when it reports a reset.
                    pluginActions = pluginActions.Where(a => !a.HasReset || GenericActionNames.IsNoAction(a.Name)).ToArray();
                }

                // Every flag of the requested device type must be present in SupportedDevices. For
                // example, supported A|B and requested A passes, while a request carrying a flag
                // outside A|B is dropped.
                pluginActions = pluginActions.Where(a => (a.SupportedDevices & deviceType) == deviceType)
                                             .ToArray();
                // Display and group names are rewritten on the action objects themselves before
                // they are serialized.
                SetPluginActionDisplayNames(pluginActions, pluginId);

                return this.Response.AsJson(pluginActions, HttpStatusCode.OK);
            }

            Response GetActionForControl(DeviceControlType deviceControlType)
            {
                var (deviceType, pluginId, pluginModeId, pluginSubModeId, deviceControl) = GetActionsForControlParameters(deviceControlType);
                var deviceLayoutItem = restApiContext.GetLayoutManager().GetActionForControl(deviceType, pluginId, pluginModeId, pluginSubModeId, deviceControl);

                // An unbound control yields an empty body rather than a JSON object.
                if (deviceLayoutItem == null)
                {
                    return "";
                }

                // Whether a parameter is present depends only on the stored item's
                // ActionParameter, not on the action's definition.
                var pluginActionParameterRequired = !String.IsNullOrEmpty(deviceLayoutItem.ActionParameter);
                var plugin = restApiContext.GetPluginManager().GetPlugin(pluginId);
                // Names with the generic prefix resolve among the generic actions, and all other
                // names resolve on the plugin.
                var action = deviceLayoutItem.ActionName.StartsWith(GenericActions.Prefix)
                    ? GenericActions.GetAction(deviceLayoutItem.ActionName)
                    : plugin.GetAction(deviceLayoutItem.ActionName);

                var getActionForControlResponse = pluginActionParameterRequired
                    ? (GetActionForControlWithoutParameters)new GetActionForControlWithParameters()
                    : new GetActionForControlWithoutParameters();

                // If the stored action name no longer resolves, an object with every field null is
                // returned with status OK.
                if (action == null)
                {
                    return this.Response.AsJson(getActionForControlResponse, HttpStatusCode.OK);
                }

                // Stays empty when there is no parameter, so the parameter placeholder is not
                // replaced in the display name below.
                var parameterDisplayName = "";
                if (pluginActionParameterRequired)
                {
                    (getActionForControlResponse as GetActionForControlWithParameters).ParameterValue = deviceLayoutItem.ActionParameter;

                    // If the parameter cannot be resolved, the display name falls back to a
                    // resource text for reset actions and otherwise to the action name.
                    var actionParameter = plugin.GetActionParameter(deviceLayoutItem.ActionName, deviceLayoutItem.ActionParameter);
                    parameterDisplayName = actionParameter?.DisplayName;

                    if (parameterDisplayName == null)
                    {
                        parameterDisplayName = PluginAction.IsResetAction(deviceLayoutItem.ActionName)
                                           ? v2::Zalbevan.Base.Resources.ResetParameter
                                           : deviceLayoutItem.ActionName;
                    }

                    (getActionForControlResponse as GetActionForControlWithParameters).ParameterDisplayName = parameterDisplayName;
                    (getActionForControlResponse as GetActionForControlWithParameters).ParameterGroupName = actionParameter?.GroupName ?? "";
                }

                getActionForControlResponse.ActionName = deviceLayoutItem.ActionName;
                // The action name is used as the display name when the action defines none;
                // placeholders are filled in and the result is translated.
                getActionForControlResponse.ActionDisplayName = GetPluginActionDisplayName(action.DisplayName ?? deviceLayoutItem.ActionName,
                                                                                           parameterDisplayName,
                                                                                           plugin);
                getActionForControlResponse.ActionGroupName = restApiContext.Translate(plugin, action.GroupName ?? "");

                return this.Response.AsJson(getActionForControlResponse, HttpStatusCode.OK);
            }

            Response SetActionForControl(DeviceControlType deviceControlType)
            {
                // The body must be a JSON object. actionName is required, while actionParameter
                // may be absent and is then stored as null.
                var bodyContent = this.Request.Body.AsString();
                dynamic bodyObject = Newtonsoft.Json.Linq.JObject.Parse(bodyContent);

                string actionName = (string)bodyObject.actionName;
                string actionParameter = (string)bodyObject.actionParameter;
                if (String.IsNullOrEmpty(actionName))
                {
                    throw new ArgumentNullException(nameof(actionName));
                }

                // Query parameters are validated only after the body has been parsed, so a bad
                // body fails first.
                var (deviceType, pluginId, pluginModeId, pluginSubModeId, deviceControl) = GetActionsForControlParameters(deviceControlType);

                // Writes one layout entry that keeps the requested code and modifiers but may use
                // a different control type; every write shares the request's actionParameter.
                void SetActions(DeviceControlType deviceControlTypeToSet, String actionNameToSet)
                {
                    var deviceControlToSet = new DeviceControl(deviceControl.Code,
                                                               deviceControl.Modifiers,
                                                               deviceControlTypeToSet);
                    restApiContext.GetLayoutManager().SetActionForControl(deviceType,
                                                                          pluginId,
                                                                          pluginModeId,
                                                                          pluginSubModeId,
                                                                          deviceControlToSet,
                                                                          actionNameToSet,
                                                                          actionParameter);
                }

                // The requested binding is written before any encoder-specific handling, so it
                // persists even if the lookup below throws.
                SetActions(deviceControlType, actionName);

                if (deviceControlType == DeviceControlType.Encoder)
                {
                    var plugin = restApiContext.GetPluginManager().GetPlugin(pluginId);
                    // Names with the generic prefix are looked up among the generic actions,
                    // everything else on the plugin; an action name that does not resolve fails
                    // the request after the encoder entry has already been written above.
                    var action = actionName.StartsWith(GenericActions.Prefix)
                        ? GenericActions.GetAction(actionName)
                        : plugin?.GetAction(actionName);

                    if (action == null)
                    {
                        throw new ArgumentNullException(nameof(action));
                    }

                    // If the action has a reset button, set that also
                    if (action.HasReset)
                    {
                        // The reset action goes on the Button form of the same code and modifiers,
                        // alongside the encoder binding.
                        SetActions(DeviceControlType.Button, action.GetResetActionName());
                    }
                }

                // A bare Response carries no body and Nancy's default status.
                return new Response();
            }

            // The button and encoder routes share the same three handlers and differ only in the
            // control type they pass.
            this.Get("/Layouts/GetActionsForControl", _ => GetActionsForControl(DeviceControlType.Button));
            this.Get("/Layouts/GetActionForControl", _ => GetActionForControl(DeviceControlType.Button));
            this.Post("/Layouts/SetActionForControl", _ => SetActionForControl(DeviceControlType.Button));
            this.Get("/Layouts/GetActionsForEncoder", _ => GetActionsForControl(DeviceControlType.Encoder));
            this.Get("/Layouts/GetActionForEncoder", _ => GetActionForControl(DeviceControlType.Encoder));
            this.Post("/Layouts/SetActionForEncoder", _ => SetActionForControl(DeviceControlType.Encoder));

            // When the plugin is not found, display names are left as they are, but group names
            // are still passed to Translate with a null plugin.
            void SetPluginActionDisplayNames(PluginAction[] pluginActions, String pluginId)
            {
                var plugin = restApiContext.GetPluginManager().GetPlugin(pluginId);
                // If plugin not found, only translate action group
                foreach (var action in pluginActions)
                {
                    action.DisplayName = plugin == null
                        ? action.DisplayName
                        : GetPluginActionDisplayName(action.DisplayName, parameterDisplayName: null, plugin);
                    action.GroupName = restApiContext.Translate(plugin, action.GroupName);
                }
            }

            // Substitution happens before translation, so Translate receives the already
            // substituted text.
            String GetPluginActionDisplayName(String displayName, String parameterDisplayName, Plugin plugin)
            {
                if (String.IsNullOrEmpty(displayName))
                {
                    // Null or empty names are returned untranslated.
                    return displayName;
                }

                var containsPluginNamePlaceHolder = displayName.Contains(RestApiNames.PluginNamePlaceholder);
                if (containsPluginNamePlaceHolder)
                {
                    // A null plugin fills the plugin placeholder with the literal "Generic".
                    displayName = displayName.Replace(RestApiNames.PluginNamePlaceholder, plugin?.Info.DisplayName ?? "Generic");
                }

                // Without a parameter display name, any parameter placeholder is left in the text
                // unchanged.
                if (!String.IsNullOrEmpty(parameterDisplayName))
                {
                    displayName = displayName.Replace(RestApiNames.ParameterDisplayNamePlaceholder,
                                                      parameterDisplayName);
                }

                return restApiContext.Translate(plugin, displayName);
            }

            (String profileId, DeviceType deviceType, String[] pluginIds) GetProfileParameters(Boolean checkPluginIds)
            {
                // Profile id and device type are always required, and the semicolon-separated
                // plugin id list is required only when checkPluginIds is true.
                var profileId = this.Request.Query[RestApiNames.ProfileId].Value as String;
                var deviceTypeString = this.Request.Query[RestApiNames.DeviceType].Value as String;
                var deviceType = deviceTypeString == null ? DeviceType.None : DeviceTypeExtensions.ToDeviceType(deviceTypeString, DeviceType.None);
                var pluginIdsString = this.Request.Query[RestApiNames.PluginIds].Value as String;
                var pluginIds = pluginIdsString.SplitCsv(';');

                if (String.IsNullOrEmpty(profileId))
                {
                    throw new ArgumentException("One of the parameters is wrong");
                }

                if (deviceType == DeviceType.None)
                {
                    throw new ArgumentException("One of the parameters is wrong");
                }

                // Only import and export pass true; listing a profile's plugins ignores the list.
                if (checkPluginIds)
                {
                    if (pluginIds.Length == 0)
                    {
                        throw new ArgumentException("One of the parameters is wrong");
                    }
                }

                return (profileId, deviceType, pluginIds);
            }

            this.Get("/Layouts/GetProfilePlugins", _ =>
            {
                // Any plugin ids in the query are discarded; the layout manager supplies the list
                // for the profile and device type.
                var (profileId, deviceType, _) = GetProfileParameters(false);
                var pluginIds = restApiContext.GetLayoutManager().GetProfilePlugins(profileId, deviceType);

                return this.Response.AsJson(pluginIds, HttpStatusCode.OK);
            });

            this.Get("/Layouts/ImportProfile", _ =>
            {
                var (profileId, deviceType, pluginIds) = GetProfileParameters(true);
                var ret = restApiContext.GetLayoutManager().ImportProfile(profileId, deviceType, pluginIds);
                // The manager's result is returned as its string form, not as JSON.
                return $"{ret}";
            });
            this.Get("/Layouts/ExportProfile", _ =>
            {
                var (profileId, deviceType, pluginIds) = GetProfileParameters(true);
                // Export validates its parameters the same way as import and also returns the
                // result as text.
                var ret = restApiContext.GetLayoutManager().ExportProfile(profileId, deviceType, pluginIds);
                return $"{ret}";
            });
        }
    }
}
