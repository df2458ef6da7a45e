/*
 * JSON converter for Vector2Int and nullable Vector2Int: writes a two-number array, and reads
 * either that array or an object with x and y, falling back to a default for any other token.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace IXRANEX
{
    /// <summary>
    /// Writes a Vector2Int as [x, y]; reads that or an object with x and y.
    /// </summary>
    public class VMSerializationVector2IntConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Vector2Int vector = (Vector2Int)value;
            writer.WriteStartArray();
            writer.WriteValue(vector.x);
            writer.WriteValue(vector.y);
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Array)
            {
                // Array form, as WriteJson produces: [3, -1] reads back as (3, -1).
                return new Vector2Int(token[0].Value<int>(), token[1].Value<int>());
            }

            if (token.Type == JTokenType.Object)
            {
                // A missing x or y becomes 0, e.g. {"x": 5} reads as (5, 0).
                return new Vector2Int(token["x"]?.Value<int>() ?? 0, token["y"]?.Value<int>() ?? 0);
            }

            // Any other token gives null for a nullable target and (0, 0) otherwise.
            return objectType == typeof(Vector2Int?) ? null : (object)default(Vector2Int);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Vector2Int) || objectType == typeof(Vector2Int?);
        }
    }
}
