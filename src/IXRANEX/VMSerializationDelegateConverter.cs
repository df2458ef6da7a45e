using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXRANEX
{
    /// <summary>
    /// Writes a delegate as its listeners that are saved objects: for each, [the object's
    /// reference, the declaring type of its method, the method's name]. Other listeners (closures,
    /// static methods, scene components) are left out: they subscribe themselves. Reading adds each
    /// listener as many times as it was written, less the times the current value already holds it
    /// (bound by the object's own code before the read).
    /// </summary>
    public class VMSerializationDelegateConverter : JsonConverter
    {
        private const BindingFlags MethodFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (Delegate listener in ((Delegate)value).GetInvocationList())
            {
                if (listener.Target is VMScriptableObject target && target)
                {
                    writer.WriteStartArray();
                    serializer.Serialize(writer, target);
                    writer.WriteValue(listener.Method.DeclaringType.FullName);
                    writer.WriteValue(listener.Method.Name);
                    writer.WriteEndArray();
                }
            }

            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            Delegate value = (Delegate)existingValue;
            List<Delegate> bound = value == null ? new List<Delegate>() : new List<Delegate>(value.GetInvocationList());
            JToken token = JToken.Load(reader);
            if (!(token is JArray listeners))
            {
                return value;
            }

            foreach (JToken entry in listeners)
            {
                object target = entry[0].ToObject<object>(serializer);
                if (target == null)
                {
                    continue;
                }

                foreach (MethodInfo method in Type.GetType((string)entry[1]).GetMethods(MethodFlags))
                {
                    Delegate listener = method.Name == (string)entry[2] ? Delegate.CreateDelegate(objectType, target, method, false) : null;
                    if (listener != null)
                    {
                        if (!bound.Remove(listener))
                        {
                            value = Delegate.Combine(value, listener);
                        }

                        break;
                    }
                }
            }

            return value;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(Delegate).IsAssignableFrom(objectType);
        }
    }
}
