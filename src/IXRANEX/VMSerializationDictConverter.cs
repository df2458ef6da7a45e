using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXRANEX
{
    /// <summary>
    /// Writes a dictionary as an array of [key, value] pairs, so keys that are objects go
    /// through the serializer (and are written as references) like values. Entries with a null
    /// key are left out, and so are entries with a null value unless the dictionary is an
    /// IDictionaryWithNullValueAllowed, and entries whose key or value is a MonoBehaviour.
    /// Reading fills the existing dictionary after clearing it, or a new one (a Dictionary for a
    /// member declared as a dictionary interface, IReadOnlyDictionary included).
    /// </summary>
    public class VMSerializationDictConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return GetDictionaryInterface(objectType) != null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Type[] arguments = GetDictionaryInterface(value.GetType()).GetGenericArguments();
            bool nullValuesAllowed = value is IDictionaryWithNullValueAllowed;

            writer.WriteStartArray();
            foreach (object entry in (IEnumerable)value)
            {
                Type entryType = entry.GetType();
                object key = entryType.GetProperty("Key").GetValue(entry);
                object entryValue = entryType.GetProperty("Value").GetValue(entry);
                if (IsNull(key) || (IsNull(entryValue) && !nullValuesAllowed))
                {
                    continue;
                }

                // Scene components are not saved (the save writes them as empty objects that
                // cannot be read back), so entries holding one are left out, as the save does
                // with members of a MonoBehaviour type.
                if (key is UnityEngine.MonoBehaviour || entryValue is UnityEngine.MonoBehaviour)
                {
                    continue;
                }

                writer.WriteStartArray();
                serializer.Serialize(writer, key, arguments[0]);
                serializer.Serialize(writer, IsNull(entryValue) ? null : entryValue, arguments[1]);
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            Type[] arguments = GetDictionaryInterface(objectType).GetGenericArguments();
            object dictionary = existingValue ?? Activator.CreateInstance(objectType.IsInterface ? typeof(Dictionary<,>).MakeGenericType(arguments) : objectType, true);
            Type collectionType = typeof(ICollection<>).MakeGenericType(typeof(KeyValuePair<,>).MakeGenericType(arguments));
            collectionType.GetMethod("Clear").Invoke(dictionary, null);
            System.Reflection.PropertyInfo indexer = GetDictionaryInterface(objectType).GetProperty("Item");

            JToken token = JToken.Load(reader);
            if (token is JArray pairs)
            {
                foreach (JToken pair in pairs)
                {
                    object key = pair[0].ToObject(arguments[0], serializer);
                    object value = pair[1].Type == JTokenType.Null ? null : pair[1].ToObject(arguments[1], serializer);
                    if (key != null)
                    {
                        indexer.SetValue(dictionary, value, new[] { key });
                    }
                }
            }
            else if (token is JObject properties)
            {
                foreach (JProperty property in properties.Properties())
                {
                    if (property.Name.StartsWith("$"))
                    {
                        continue;
                    }

                    object key = ConvertKey(property.Name, arguments[0]);
                    object value = property.Value.Type == JTokenType.Null ? null : property.Value.ToObject(arguments[1], serializer);
                    indexer.SetValue(dictionary, value, new[] { key });
                }
            }

            return dictionary;
        }

        private static object ConvertKey(string text, Type keyType)
        {
            if (keyType == typeof(string) || keyType == typeof(object))
            {
                return text;
            }

            if (keyType.IsEnum)
            {
                return Enum.Parse(keyType, text, true);
            }

            return Convert.ChangeType(text, keyType, CultureInfo.InvariantCulture);
        }

        private static bool IsNull(object value)
        {
            return value == null || (value is UnityEngine.Object unityObject && !unityObject);
        }

        private static Type GetDictionaryInterface(Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
            {
                return type;
            }

            // A member declared as a read-only dictionary holds a dictionary that the save wrote.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>))
            {
                return typeof(IDictionary<,>).MakeGenericType(type.GetGenericArguments());
            }

            foreach (Type implemented in type.GetInterfaces())
            {
                if (implemented.IsGenericType && implemented.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                {
                    return implemented;
                }
            }

            return null;
        }
    }
}
