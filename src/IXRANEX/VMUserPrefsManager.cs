/*
 * Typed access to PlayerPrefs under each key's Name. GetValue picks the PlayerPrefs getter from T,
 * while SetValue picks the setter from the runtime value, so both sides must land on the same
 * stored kind. Types other than int, bool, float, string and enums are stored as invariant-culture
 * strings and parsed back with Convert.ChangeType.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace IXRANEX
{
    /// <summary>
    /// Reads and writes the user's preferences through PlayerPrefs: ints, floats and strings as
    /// themselves, bools as 1 or 0, enums as their number.
    /// </summary>
    public static class VMUserPrefsManager
    {
        public static bool HasKey<T>(UserPrefsKeys<T> key)
        {
            return PlayerPrefs.HasKey(key.Name);
        }

        /// <summary>
        /// The stored value, or the type's default when nothing is stored under the key.
        /// </summary>
        public static T GetValue<T>(UserPrefsKeys<T> key)
        {
            Type type = typeof(T);
            // A missing key gives default(T), such as 0, false or null, before any type check.
            if (!PlayerPrefs.HasKey(key.Name))
            {
                return default;
            }

            if (type == typeof(int))
            {
                return (T)(object)PlayerPrefs.GetInt(key.Name);
            }

            if (type == typeof(bool))
            {
                // Any nonzero stored int reads as true, not only the 1 that SetValue writes.
                return (T)(object)(PlayerPrefs.GetInt(key.Name) != 0);
            }

            if (type == typeof(float))
            {
                return (T)(object)PlayerPrefs.GetFloat(key.Name);
            }

            if (type == typeof(string))
            {
                return (T)(object)PlayerPrefs.GetString(key.Name);
            }

            if (type.IsEnum)
            {
                // An enum written as 3 reads back as whichever value equals 3, named or not.
                return (T)Enum.ToObject(type, PlayerPrefs.GetInt(key.Name));
            }

            // Parsed with the invariant culture, to match the string written by SetValue's default
            // branch; text that does not convert makes Convert.ChangeType throw.
            return (T)Convert.ChangeType(PlayerPrefs.GetString(key.Name), type, CultureInfo.InvariantCulture);
        }

        public static void SetValue<T>(UserPrefsKeys<T> key, T value)
        {
            // Boxing lets the switch match on the runtime type; a null value falls to the default
            // branch and is stored as an empty string.
            object boxed = value;
            switch (boxed)
            {
                case int intValue:
                    PlayerPrefs.SetInt(key.Name, intValue);
                    break;
                case bool boolValue:
                    PlayerPrefs.SetInt(key.Name, boolValue ? 1 : 0);
                    break;
                case float floatValue:
                    PlayerPrefs.SetFloat(key.Name, floatValue);
                    break;
                case Enum enumValue:
                    // Stored as the enum's number, which GetValue turns back into the enum type.
                    PlayerPrefs.SetInt(key.Name, Convert.ToInt32(enumValue, CultureInfo.InvariantCulture));
                    break;
                default:
                    PlayerPrefs.SetString(key.Name, Convert.ToString(boxed, CultureInfo.InvariantCulture) ?? string.Empty);
                    break;
            }

            // Flushes to storage after every single write.
            PlayerPrefs.Save();
        }
    }
}
