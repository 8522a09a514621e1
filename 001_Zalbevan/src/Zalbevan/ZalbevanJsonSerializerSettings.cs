namespace Zalbevan
{
    using Newtonsoft.Json;

    /// <summary>
    /// The JSON serializer settings of the service, the base of those of each of its servers.
    /// </summary>
    public class ZalbevanJsonSerializerSettings : JsonSerializerSettings
    {
    }
}
