// Stands in for Nancy (not served as a package): the response a route, a pipeline or a status code handler gives.
namespace Nancy
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Status, reason phrase, content type and a body writer; 200 and an empty text/html body by default.
    /// </summary>
    public class Response
    {
        public Response()
        {
            this.StatusCode = HttpStatusCode.OK;
            this.ContentType = "text/html";
            this.Contents = stream => { };
        }

        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Sent as the status line's reason phrase when set.
        /// </summary>
        public string ReasonPhrase { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// Writes the body; it can be run more than once (the host runs it once, a trace may run it again).
        /// </summary>
        public Action<Stream> Contents { get; set; }

        /// <summary>
        /// A string returned from a route is sent as a UTF-8 text/html body.
        /// </summary>
        public static implicit operator Response(string contents)
        {
            return new Response { ContentType = "text/html; charset=utf-8", Contents = Response.WriteBytes(Encoding.UTF8.GetBytes(contents ?? "")) };
        }

        internal static Action<Stream> WriteBytes(byte[] bytes)
        {
            return stream => stream.Write(bytes, 0, bytes.Length);
        }
    }
}
