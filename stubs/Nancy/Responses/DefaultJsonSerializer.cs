// Stands in for Nancy (not served as a package): the JSON serializer of the responses, on Newtonsoft.Json.
namespace Nancy.Responses
{
    using System;
    using System.Text;
    using Nancy.Json;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    /// <summary>
    /// Serializes models with Newtonsoft.Json: property names in camelCase (dictionary keys and names set by
    /// attributes as they are), reference loops left out, UTF-8 without a byte order mark.
    /// </summary>
    public class DefaultJsonSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// The model's JSON; throws when it is longer than <see cref="JsonSettings.MaxJsonLength"/>.
        /// </summary>
        internal byte[] Serialize(object model)
        {
            var json = JsonConvert.SerializeObject(model, DefaultJsonSerializer.Settings);
            if (json.Length > JsonSettings.MaxJsonLength)
            {
                throw new InvalidOperationException($"The JSON response is {json.Length} characters long, more than JsonSettings.MaxJsonLength ({JsonSettings.MaxJsonLength})");
            }

            return Encoding.UTF8.GetBytes(json);
        }
    }
}
