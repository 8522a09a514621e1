// Stands in for Nancy (not served as a package): handlers that may replace a response by its status code.
namespace Nancy.ErrorHandling
{
    /// <summary>
    /// The host finds every class that implements this in the loaded assemblies; after each request the
    /// first one that handles the response's status code may replace <c>context.Response</c>.
    /// </summary>
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);

        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}
