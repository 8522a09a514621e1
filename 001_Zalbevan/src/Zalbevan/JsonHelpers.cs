namespace Zalbevan
{
    using System;
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// JSON helpers on Newtonsoft.Json.
    /// </summary>
    public static class JsonHelpers
    {
        /// <summary>
        /// Deserializes the JSON text.
        /// </summary>
        public static T DeserializeObject<T>(String json) => JsonConvert.DeserializeObject<T>(json);

        /// <summary>
        /// Deserializes the JSON text. Returns false when it cannot be deserialized.
        /// </summary>
        public static Boolean TryDeserializeObject<T>(String json, out T value)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(json);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot deserialize {typeof(T).Name}");
                value = default;
                return false;
            }
        }

        /// <summary>
        /// Returns the string value of the named property, or null when it is missing.
        /// </summary>
        public static String ReadString(JObject jObject, String propertyName) => jObject.Value<String>(propertyName);

        /// <summary>
        /// Serializes the object to JSON text.
        /// </summary>
        public static String SerializeObject(Object value) => JsonConvert.SerializeObject(value);

        /// <summary>
        /// Serializes the object to an indented JSON file.
        /// </summary>
        public static void SerializeObjectToFile(Object value, String filePath)
            => File.WriteAllText(filePath, JsonConvert.SerializeObject(value, Formatting.Indented));

        /// <summary>
        /// Serializes any object to an indented JSON file, skipping reference loops and members that fail to serialize.
        /// </summary>
        public static void SerializeAnyObjectToFile(Object value, String filePath)
        {
            var settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Error = (sender, e) => e.ErrorContext.Handled = true,
            };

            File.WriteAllText(filePath, JsonConvert.SerializeObject(value, Formatting.Indented, settings));
        }

        /// <summary>
        /// Deserializes the JSON file, or returns the default value when the file does not exist.
        /// </summary>
        public static T DeserializeObjectFromFile<T>(String filePath)
            => File.Exists(filePath) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath)) : default;
    }
}
