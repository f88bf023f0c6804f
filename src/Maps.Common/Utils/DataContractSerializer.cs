using System.IO;
using System.Runtime.Serialization;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Reads and writes objects with the framework's data contract serializer.
    /// </summary>
    public static class DataContractSerializer
    {
        public static T Deserialize<T>(Stream stream, DataContractResolver resolver = null)
        {
            var settings = new DataContractSerializerSettings { DataContractResolver = resolver };
            return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T), settings).ReadObject(stream);
        }

        /// <summary>
        /// Writes the object as its runtime type; with <paramref name="throwExceptions"/> false a failure is swallowed.
        /// </summary>
        public static void Serialize(Stream stream, object obj, bool throwExceptions)
        {
            try
            {
                new System.Runtime.Serialization.DataContractSerializer(obj.GetType()).WriteObject(stream, obj);
            }
            catch when (!throwExceptions)
            {
            }
        }
    }
}
