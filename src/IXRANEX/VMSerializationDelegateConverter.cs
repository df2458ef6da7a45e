using System;
using Newtonsoft.Json;

namespace IXRANEX
{
    /// <summary>
    /// Delegates are not saved: they are written as null, and reading leaves the current value.
    /// </summary>
    public class VMSerializationDelegateConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteNull();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            reader.Skip();
            return existingValue;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(Delegate).IsAssignableFrom(objectType);
        }
    }
}
