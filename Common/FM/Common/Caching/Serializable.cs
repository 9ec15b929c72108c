using Common.Caching.Synchronization;
using Newtonsoft.Json;

namespace FM.Common.Caching
{
    /// <summary>An outbox action that carries its data as a copy taken when it was made.</summary>
    public abstract class Serializable<T> : OutboxAction
    {
        public T Data { get; set; }
    }

    /// <summary>Turns objects into JSON and back, e.g. to copy a form's object before it is edited.</summary>
    public class Serializer
    {
        public string Serialize(object value) => JsonConvert.SerializeObject(value);

        public T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json);

        /// <summary>A deep copy through JSON (as the type T, whatever the runtime type).</summary>
        public static T Copy<T>(T value) => value == null ? value : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
    }
}
