// Stands in for Nancy (not served as a package): the request as the modules and pipelines read it.
namespace Nancy
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Method, URL, body and query string of one request.
    /// </summary>
    public class Request
    {
        internal Request(string method, Uri url, string rawUrl, byte[] body)
        {
            this.Method = method;
            this.Url = url;
            this.Body = new MemoryStream(body, false);

            // The raw URL keeps escapes such as %2F, so the path is split before it is decoded.
            var pathAndQuery = rawUrl.StartsWith("/") ? rawUrl : new Uri(rawUrl).PathAndQuery;
            var queryStart = pathAndQuery.IndexOf('?');
            var path = (queryStart < 0) ? pathAndQuery : pathAndQuery.Substring(0, queryStart);
            this.PathSegments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            this.Query = Request.ParseQuery((queryStart < 0) ? "" : pathAndQuery.Substring(queryStart + 1));
        }

        /// <summary>
        /// GET, PUT, POST, DELETE, ...
        /// </summary>
        public string Method { get; }

        public Uri Url { get; }

        /// <summary>
        /// The whole request body; readable again from the start.
        /// </summary>
        public Stream Body { get; }

        /// <summary>
        /// The query string as a <see cref="DynamicDictionary"/>: <c>Query.name</c> or <c>Query["name"]</c>, each with <c>.Value</c>.
        /// </summary>
        public dynamic Query { get; }

        /// <summary>
        /// The decoded path segments, empty ones left out.
        /// </summary>
        internal string[] PathSegments { get; }

        private static DynamicDictionary ParseQuery(string query)
        {
            var values = new DynamicDictionary();
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = Request.Decode((equals < 0) ? pair : pair.Substring(0, equals));
                // A name without '=' is present with an empty value; a repeated name joins its values with ','.
                var value = (equals < 0) ? "" : Request.Decode(pair.Substring(equals + 1));
                var previous = values[name].Value as string;
                values.Add(name, (previous == null) ? value : previous + "," + value);
            }

            return values;
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}
