using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Small helpers for strings, counts and collections that the game calls everywhere, both as
/// extension methods and as plain static calls.
/// </summary>
public static class ExtensionMethods
{
    public static bool IsNullOrEmpty(this string value)
    {
        return string.IsNullOrEmpty(value);
    }

    /// <summary>
    /// True for a null collection or one without elements.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
    {
        if (source == null)
        {
            return true;
        }

        if (source is ICollection<T> collection)
        {
            return collection.Count == 0;
        }

        if (source is IReadOnlyCollection<T> readOnlyCollection)
        {
            return readOnlyCollection.Count == 0;
        }

        return !source.Any();
    }

    public static bool IsEqualIgnoringCase(this string value, string other)
    {
        return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the action count times; nothing runs for zero or a negative count.
    /// </summary>
    public static void Times(this int count, Action action)
    {
        for (int i = 0; i < count; i++)
        {
            action();
        }
    }

    /// <summary>
    /// Runs the action count times with the index 0 .. count - 1.
    /// </summary>
    public static void Times(this int count, Action<int> action)
    {
        for (int i = 0; i < count; i++)
        {
            action(i);
        }
    }

    /// <summary>
    /// Picks with UnityEngine.Random, so a caller can make the pick repeatable with
    /// Random.InitState. An empty or null collection gives the default value.
    /// </summary>
    public static T GetRandomElement<T>(this IEnumerable<T> source)
    {
        if (source == null)
        {
            return default;
        }

        IList<T> list = source as IList<T> ?? source.ToList();
        if (list.Count == 0)
        {
            return default;
        }

        return list[UnityEngine.Random.Range(0, list.Count)];
    }

    /// <summary>
    /// Tolerance used by the IsAlmostEqual and IsZero helpers.
    /// </summary>
    public const float AlmostEqualTolerance = 0.0001f;

    public static bool IsAlmostEqual(this float value, float other)
    {
        return Math.Abs(value - other) < AlmostEqualTolerance;
    }

    public static bool IsAlmostZero(this float value)
    {
        return value.IsAlmostEqual(0f);
    }

    public static bool IsNotAlmostZero(this float value)
    {
        return !value.IsAlmostZero();
    }

    public static bool IsAlmostEqual(this UnityEngine.Vector2 value, UnityEngine.Vector2 other)
    {
        return value.x.IsAlmostEqual(other.x) && value.y.IsAlmostEqual(other.y);
    }

    public static bool IsAlmostEqual(this UnityEngine.Vector3 value, UnityEngine.Vector3 other)
    {
        return value.x.IsAlmostEqual(other.x) && value.y.IsAlmostEqual(other.y) && value.z.IsAlmostEqual(other.z);
    }

    public static bool IsZero(this UnityEngine.Vector2 value)
    {
        return value.IsAlmostEqual(UnityEngine.Vector2.zero);
    }

    public static bool IsZero(this UnityEngine.Vector3 value)
    {
        return value.IsAlmostEqual(UnityEngine.Vector3.zero);
    }

    /// <summary>
    /// Sets the active state only when it differs from the current one; a missing object is skipped.
    /// </summary>
    public static void TrySetActive(this UnityEngine.GameObject gameObject, bool value)
    {
        if (gameObject != null && gameObject.activeSelf != value)
        {
            gameObject.SetActive(value);
        }
    }

    /// <summary>
    /// The object's component of type T, added first when the object has none.
    /// </summary>
    public static T GetOrAddComponent<T>(this UnityEngine.GameObject gameObject) where T : UnityEngine.Component
    {
        T component = gameObject.GetComponent<T>();
        return component != null ? component : gameObject.AddComponent<T>();
    }

    /// <summary>
    /// Runs the action with the object when it is present (a destroyed Unity object counts as missing).
    /// </summary>
    public static void IfIs<T>(this T obj, Action<T> action)
    {
        if (obj is UnityEngine.Object unityObject ? unityObject != null : obj != null)
        {
            action(obj);
        }
    }

    /// <summary>
    /// The value stored under key, or the default value when the key is missing (or null);
    /// logErrorIfMissing reports the missing key.
    /// </summary>
    public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, bool logErrorIfMissing = false)
    {
        if (key != null && dictionary.TryGetValue(key, out TValue value))
        {
            return value;
        }

        if (logErrorIfMissing)
        {
            UnityEngine.Debug.LogError("No entry for key " + key + " in " + dictionary.GetType().Name);
        }

        return default;
    }

    public static bool IsNotZero(this UnityEngine.Vector2 value)
    {
        return !value.IsZero();
    }

    public static bool IsNotZero(this UnityEngine.Vector3 value)
    {
        return !value.IsZero();
    }

    /// <summary>
    /// Shuffles the list in place with UnityEngine.Random (Fisher-Yates), so Random.InitState makes
    /// the order repeatable. Being on IList, it is chosen over .NET 10's Enumerable.Shuffle, which
    /// returns a new sequence and would leave `list.Shuffle();` callers unshuffled.
    /// </summary>
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            T swap = list[i];
            list[i] = list[j];
            list[j] = swap;
        }
    }

    public static void SetParent(this UnityEngine.GameObject gameObject, UnityEngine.Transform parent)
    {
        gameObject.transform.SetParent(parent);
    }
}
