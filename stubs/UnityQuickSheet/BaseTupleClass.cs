// Stand-in for Unity-QuickSheet's BaseTupleClass (UnityQuickSheet): base of the small tuples stored in one cell, which convert their cell values with ConvertToType.
using System;
using System.Globalization;
using UnityEngine;

namespace UnityQuickSheet
{
    [Serializable]
    public class BaseTupleClass
    {
        /// <summary>
        /// Converts one cell value with the invariant culture: enums by name, Vector2 as "x,y"
        /// (parentheses and ';' allowed). A value that does not convert throws.
        /// </summary>
        protected static T ConvertToType<T>(string value)
        {
            Type type = typeof(T);
            if (type == typeof(string))
            {
                return (T)(object)value;
            }
            string text = value == null ? string.Empty : value.Trim();
            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, text, true);
            }
            if (type == typeof(Vector2))
            {
                string[] parts = text.Trim('(', ')').Split(new[] { ',', ';' });
                if (parts.Length != 2)
                {
                    throw new FormatException($"'{value}' is not a Vector2 value.");
                }
                float x = float.Parse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                float y = float.Parse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                return (T)(object)new Vector2(x, y);
            }
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
