namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    public static class JsonConvert
    {
        /// <summary>   Converts an object to JSON string using .NET native DataContractJsonSerializer.</summary>
        /// <param name="instance"> Object to serialize. </param>
        /// <typeparam name="TType">    Type of object. </typeparam>
        /// <returns>   JSON string representation of an object. </returns>
        public static String SerializeObject<TType>(TType instance) where TType : class
        {
            var serializer = new DataContractJsonSerializer(typeof(TType));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, instance);
                // DataContractJsonSerializer writes UTF-8 bytes, so they are decoded with the same
                // encoding.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>   Converts JSON string to an object using .Net native DataContractJsonSerializer.</summary>
        /// <param name="json"> JSON string. </param>
        /// <typeparam name="TType">    Type of object you want to deserialize to. </typeparam>
        /// <returns>   Object. </returns>
        public static TType DeserializeObject<TType>(String json) where TType : class
        {
            // A null json makes GetBytes throw. Malformed JSON makes ReadObject throw.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // The "as" cast yields null instead of throwing when the result is not a TType.
                return new DataContractJsonSerializer(typeof(TType)).ReadObject(stream) as TType;
            }
        }
    }
}
