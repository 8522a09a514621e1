// Stands in for SLOBSharp (not served as a package): JSON-RPC 2.0 requests as the app reads them,
// {"jsonrpc":"2.0","id":..,"method":..,"params":{"resource":..,"args":[..],"compactMode":..}}.
namespace SLOBSharp.Client.Requests
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public interface ISlobsRequest
    {
        String ToJson();
    }

    /// <summary>
    /// Builds a request step by step; a request without an id is a notification, which the app does not answer.
    /// </summary>
    public class SlobsRequestBuilder
    {
        private String requestId;
        private String method;
        private String resource;
        private Boolean compactMode;
        private readonly List<Object> args = new List<Object>();

        public static SlobsRequestBuilder NewRequest() => new SlobsRequestBuilder();

        public SlobsRequestBuilder SetRequestId(String id)
        {
            this.requestId = id;
            return this;
        }

        public SlobsRequestBuilder SetMethod(String methodName)
        {
            this.method = methodName;
            return this;
        }

        public SlobsRequestBuilder SetResource(String resourceName)
        {
            this.resource = resourceName;
            return this;
        }

        public SlobsRequestBuilder SetCompactMode(Boolean compact)
        {
            this.compactMode = compact;
            return this;
        }

        public SlobsRequestBuilder AddArgs(params Object[] arguments)
        {
            this.args.AddRange(arguments);
            return this;
        }

        public ISlobsRequest BuildRequest()
        {
            var parameters = new JObject { ["resource"] = this.resource };
            if (this.args.Count > 0)
            {
                parameters["args"] = JArray.FromObject(this.args);
            }

            if (this.compactMode)
            {
                parameters["compactMode"] = true;
            }

            var request = new JObject { ["jsonrpc"] = "2.0" };
            if (this.requestId != null)
            {
                request["id"] = this.requestId;
            }

            request["method"] = this.method;
            request["params"] = parameters;
            return new SlobsRequest(request.ToString(Formatting.None));
        }

        private class SlobsRequest : ISlobsRequest
        {
            private readonly String json;

            public SlobsRequest(String json) => this.json = json;

            public String ToJson() => this.json;
        }
    }
}
