using System;
using System.Collections.Generic;
using System.Linq;

namespace PC
{
    /// <summary>
    /// Cached values of an enum, and conversion from the names that sheets hold.
    /// </summary>
    public static class EnumHelpers<T> where T : struct, Enum
    {
        private static readonly T[] Values = ((T[])Enum.GetValues(typeof(T))).Distinct().ToArray();

        private static readonly Dictionary<string, T> ValuesByName = CreateValuesByName();

        /// <summary>
        /// All values in value order, each once (an alias such as First = Night adds none). The
        /// array is shared, so callers must not change it.
        /// </summary>
        public static T[] GetValues()
        {
            return Values;
        }

        /// <summary>
        /// Reads a value from its name (or number), ignoring case and surrounding spaces. A null,
        /// empty or unknown name gives default(T).
        /// </summary>
        public static T Convert(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return default;
            }

            string trimmed = name.Trim();
            if (ValuesByName.TryGetValue(trimmed, out T value) || Enum.TryParse(trimmed, true, out value))
            {
                return value;
            }

            return default;
        }

        private static Dictionary<string, T> CreateValuesByName()
        {
            var valuesByName = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in Enum.GetNames(typeof(T)))
            {
                valuesByName[name] = (T)Enum.Parse(typeof(T), name);
            }

            return valuesByName;
        }
    }
}
