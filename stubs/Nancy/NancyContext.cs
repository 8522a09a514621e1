// Stands in for Nancy (not served as a package): the per-request context the pipelines and handlers see.
namespace Nancy
{
    using System.Collections.Generic;

    /// <summary>
    /// One request, its response so far, and items the pipelines share.
    /// </summary>
    public class NancyContext
    {
        /// <summary>
        /// Items key of the exception a request ended with (read by <c>Nancy.Extensions.GetException</c>).
        /// </summary>
        internal const string ErrorExceptionKey = "ERROR_EXCEPTION";

        internal NancyContext(Request request)
        {
            this.Request = request;
        }

        public Request Request { get; }

        public Response Response { get; set; }

        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();
    }
}
