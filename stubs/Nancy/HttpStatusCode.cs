// Stands in for Nancy (not served as a package): the status codes that the REST modules and the host use.
namespace Nancy
{
    /// <summary>
    /// HTTP status codes, valued as their numbers.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        NotFound = 404,
        InternalServerError = 500
    }
}
