// Stands in for Nancy (not served as a package): what a module's Response property offers (AsJson, AsText).
namespace Nancy
{
    using System.Text;
    using Nancy.Responses;

    /// <summary>
    /// Makes JSON and text responses for a module.
    /// </summary>
    public class ResponseFormatter
    {
        internal ResponseFormatter()
        {
        }

        /// <summary>
        /// The model serialized as JSON (see <see cref="DefaultJsonSerializer"/>), with the given status.
        /// </summary>
        public Response AsJson(object model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return new JsonResponse(model, new DefaultJsonSerializer()) { StatusCode = statusCode };
        }

        /// <summary>
        /// The text as a UTF-8 text/plain body.
        /// </summary>
        public Response AsText(string contents)
        {
            return new Response { ContentType = "text/plain; charset=utf-8", Contents = Response.WriteBytes(Encoding.UTF8.GetBytes(contents ?? "")) };
        }
    }
}
