// Stands in for Nancy (not served as a package): a response whose body is a model as JSON.
namespace Nancy.Responses
{
    /// <summary>
    /// The model serialized at once (so the body can be written more than once), as application/json.
    /// </summary>
    public class JsonResponse : Response
    {
        public JsonResponse(object model, DefaultJsonSerializer serializer)
        {
            this.ContentType = "application/json; charset=utf-8";
            this.Contents = Response.WriteBytes(serializer.Serialize(model));
        }
    }
}
