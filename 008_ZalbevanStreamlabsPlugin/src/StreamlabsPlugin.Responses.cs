/*
 * Parses a JSON response string and turns status-change notifications into ProcessKnownEvent
 * calls, but only while PipesApi is set. Input that fails to parse, has no result, is not a
 * SensorInput or is not a statusChange is dropped. The resource and data fields then choose one
 * argument shape: performance data, a listed status string, source details, scene-item or
 * selection keys joined with "|", or a plain name and id. Each branch returns after one call, so
 * at most one event fires per response.
 */
namespace Zalbevan.StreamlabsPlugin
{
    using System;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using SLOBSharp.Client;

    public partial class StreamlabsPlugin : Plugin
    {
        private void ProcessResponse(String response)
        {
            Tracer.Trace($"ProcessResponse(): sapi is {PipesApi != null}, response={response}");
            if (PipesApi == null)
                return;

            // Typed as dynamic so nested fields such as result.data.name can be read without
            // declared types; a missing property reads as null instead of throwing.
            dynamic responsePayload;
            try {
                responsePayload = JObject.Parse(response);
            }
            catch (JsonReaderException ex) {
                Tracer.Warning(ex, "Response was not a valid JSON string");
                return;
            }

            // Protect against a getter that fails and calls back with null object
            if (responsePayload.result == null) {
                Tracer.Warning("Response payload was null");
                return;
            }

            var method = (string)responsePayload.result.method;
            var resource = (string)responsePayload.result.resource;
            var type = (string)responsePayload.result._type;

            if (!type.EqualsNoCase("SensorInput"))
                return;

            if (method.EqualsNoCase("getStatus"))
                return;

            // Only statusChange notifications get past this point.
            if (!method.EqualsNoCase("statusChange"))
                return;

            // Convert.ToString keeps non-string data, so a numeric value of 42 arrives as "42";
            // the "as string" cast below would give null for it.
            if (resource.ContainsNoCase("Performance")) {
                ProcessKnownEvent(resource, Convert.ToString(responsePayload.result.data?.Value));
                return;
            }

            var status = responsePayload.result.data?.Value as string;
            if (status != null && statuses_Stream_Start_Stop_Rec_ReplayBuffer.ContainsNoCase(status)) {
                ProcessKnownEvent(resource, status);
                return;
            }

            // Source is tested before SceneItem and Selection, so a resource containing more than
            // one of these words takes the first matching branch.
            var resourceId = responsePayload.result.resource?.Value as string;
            if (!String.IsNullOrEmpty(resourceId)) {
                if (resourceId.ContainsNoCase("Source")) {
                    var sourceName = responsePayload.result.data?.name?.Value as string;
                    var sourceId = responsePayload.result.data?.id?.Value as string;
                    var sourceType = responsePayload.result.data?.type?.Value as string;
                    ProcessKnownEvent(resource, sourceName, sourceId, sourceType);
                    return;
                }

                if (resourceId.ContainsNoCase("SceneItem")) {
                    var itemScene = responsePayload.result.data?.sceneId?.Value as string;
                    var itemSource = responsePayload.result.data?.sourceId?.Value as string;
                    var itemKey = responsePayload.result.data?.itemId?.Value as string;
                    var itemId = responsePayload.result.data?.id?.Value as string;
                    var itemState = responsePayload.result.data?.visible?.Value;
                    // With sceneId "s1", sourceId "src" and itemId "i3", the key is "s1|src|i3"; a
                    // null part leaves an empty slot, as in "s1||i3", and visible true becomes
                    // "True".
                    ProcessKnownEvent(resource, itemScene + "|" + itemSource + "|" + itemKey, itemId, Convert.ToString(itemState));
                    return;
                }

                if (resourceId.ContainsNoCase("Selection")) {
                    var selectedScene = responsePayload.result.data?.sceneId?.Value as string;
                    var selectedSource = responsePayload.result.data?.sourceId?.Value as string;
                    var selectedKey = responsePayload.result.data?.itemId?.Value as string;
                    var selectedId = responsePayload.result.data?.id?.Value as string;
                    ProcessKnownEvent(resource, selectedScene + "|" + selectedSource + "|" + selectedKey, selectedId);
                    return;
                }
            }

            // Fallback for other resources: an event fires only when data carries a string name.
            var eventName = responsePayload.result.data?.name?.Value as string;
            var eventId = responsePayload.result.data?.id?.Value as string;
            if (eventName != null)
                ProcessKnownEvent(resource, eventName, eventId);
        }
    }
}
