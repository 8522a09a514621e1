// Stands in for Nancy (not served as a package): binding a request's JSON body to a model.
namespace Nancy.ModelBinding
{
    using Nancy.Extensions;
    using Newtonsoft.Json;

    public static class ModuleExtensions
    {
        /// <summary>
        /// The request body read as JSON into a new <typeparamref name="TModel"/> (Newtonsoft.Json, names
        /// without regard to case); default(TModel) for an empty body.
        /// </summary>
        public static TModel Bind<TModel>(this NancyModule module)
        {
            var body = module.Request.Body.AsString();
            return string.IsNullOrWhiteSpace(body) ? default(TModel) : JsonConvert.DeserializeObject<TModel>(body);
        }
    }
}
