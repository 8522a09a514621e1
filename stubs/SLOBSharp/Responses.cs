// Stands in for SLOBSharp (not served as a package): a JSON-RPC answer of the app and the models it
// carries (scenes with their nodes, the streaming model, audio sources).
namespace SLOBSharp.Client.Responses
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// One answer: its JSON text, and its result as models (one for an object, one each for an array's
    /// objects, none for a plain value); Result is null when the app answered with an error.
    /// </summary>
    public class SlobsRpcResponse
    {
        public String JsonResponse { get; }

        public IEnumerable<SlobsResult> Result { get; }

        public SlobsRpcResponse(String jsonResponse)
        {
            this.JsonResponse = jsonResponse;
            var result = JObject.Parse(jsonResponse)["result"];
            if (result != null)
            {
                this.Result = result is JArray array ? array.OfType<JObject>().Select(o => o.ToObject<SlobsResult>()).ToList()
                    : result is JObject model ? new List<SlobsResult> { model.ToObject<SlobsResult>() }
                    : new List<SlobsResult>();
            }
        }
    }

    public class SlobsResult
    {
        public String Id { get; set; }

        public String Name { get; set; }

        public String ResourceId { get; set; }

        public Boolean Visible { get; set; }

        public List<SlobsNode> Nodes { get; set; }

        public String StreamingStatus { get; set; }

        public String RecordingStatus { get; set; }

        public DateTimeOffset RecordingStatusTime { get; set; }

        /// <summary>
        /// The names of a scene's nodes.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<String> Sources => this.Nodes?.Select(n => n.Name) ?? Enumerable.Empty<String>();
    }

    public class SlobsNode
    {
        public String SceneItemId { get; set; }

        public String SourceId { get; set; }

        public String Name { get; set; }

        public Boolean? Visible { get; set; }

        public SceneNodeType SceneNodeType { get; set; }
    }

    public enum SceneNodeType
    {
        Item,
        Folder,
    }
}
