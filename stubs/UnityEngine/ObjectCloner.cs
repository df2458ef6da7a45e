// Part of the Unity engine stand-in (UnityEngine): the copying behind Object.Instantiate (serialized fields copied, references inside the copied hierarchy remapped).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        private const int MaxDepth = 10;

        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CreateShells(source, map, true);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopySerializedFields(pair.Key, pair.Value, map);
                }
            }
            Transform cloneTransform = clone.transform;
            Transform sourceTransform = source.transform;
            if (position.HasValue)
            {
                cloneTransform.SetParent(parent, false);
                cloneTransform.position = position.Value;
                cloneTransform.rotation = rotation ?? Quaternion.identity;
            }
            else if (worldSpace && !ReferenceEquals(parent, null))
            {
                cloneTransform.localPosition = sourceTransform.position;
                cloneTransform.localRotation = sourceTransform.rotation;
                cloneTransform.localScale = sourceTransform.lossyScale;
                cloneTransform.SetParent(parent, true);
            }
            else
            {
                cloneTransform.SetParent(parent, false);
            }
            List<GameObject> subtree = Lifecycle.CaptureActiveStates(clone);
            clone.ActivateClone();
            Lifecycle.ApplyActiveChanges(subtree);
            return clone;
        }

        private static GameObject CreateShells(GameObject source, Dictionary<Object, Object> map, bool isRoot)
        {
            GameObject clone = new GameObject(isRoot ? source.name + "(Clone)" : source.name, source.activeSelf, isRoot);
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.hideFlags = source.hideFlags;
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component component in source.Components)
            {
                if (component is Transform || component.IsDestroyed)
                {
                    continue;
                }
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                clone.Components.Add(copy);
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)copy).SetEnabledSilently(behaviour.enabled);
                }
                map[component] = copy;
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject childClone = CreateShells(child.gameObject, map, false);
                childClone.transform.ParentTransform = clone.transform;
                clone.transform.Children.Add(childClone.transform);
            }
            return clone;
        }

        internal static Object CloneAsset(Object original)
        {
            if (original is ScriptableObject)
            {
                ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(original.GetType(), true);
                CopySerializedFields(original, copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance));
                copy.name = original.name + "(Clone)";
                Lifecycle.AwakeScriptableObject(copy);
                return copy;
            }
            Object clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyAllFields(original, clone);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        private static void CopyAllFields(Object source, Object target)
        {
            for (Type type = source.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly)
                    {
                        continue;
                    }
                    object value = field.GetValue(source);
                    if (value is Array array)
                    {
                        value = array.Clone();
                    }
                    else if (value is IList list && value.GetType().IsGenericType)
                    {
                        value = Activator.CreateInstance(value.GetType(), list);
                    }
                    field.SetValue(target, value);
                }
            }
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false))
            {
                return false;
            }
            return field.IsPublic || field.IsDefined(typeof(SerializeField), true);
        }

        internal static void CopySerializedFields(object source, object target, Dictionary<Object, Object> map)
        {
            CopySerializedFields(source, target, map, 0);
        }

        private static void CopySerializedFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field))
                    {
                        continue;
                    }
                    field.SetValue(target, CloneValue(field.GetValue(source), map, depth + 1));
                }
            }
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the clone. Unity's serializer instead fills a null field
            // whose type is a [Serializable] class with a new instance, so in Unity that field is
            // never null in a clone.
            if (value == null)
            {
                return null;
            }
            if (value is Object unityObject)
            {
                return map.TryGetValue(unityObject, out Object mapped) ? mapped : unityObject;
            }
            Type type = value.GetType();
            // Delegates are passed on by reference, so a public delegate field is shared with the
            // source. Unity does not serialize delegate fields, so its clone keeps whatever value
            // its constructor gave.
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate || depth > MaxDepth)
            {
                return value;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CloneValue(array.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(CloneValue(item, map, depth + 1));
                }
                return copy;
            }
            // Generic dictionaries are copied entry by entry here. Unity does not serialize
            // Dictionary fields, so a Unity clone keeps what its constructor made rather than the
            // source's entries.
            if (value is IDictionary dictionary && type.IsGenericType)
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry entry in dictionary)
                {
                    copy[CloneValue(entry.Key, map, depth + 1)] = CloneValue(entry.Value, map, depth + 1);
                }
                return copy;
            }
            if (type.IsValueType)
            {
                return value;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                CopySerializedFields(value, copy, map, depth);
                return copy;
            }
            // A public field whose class lacks [Serializable] ends up sharing the source's object.
            // Unity skips such fields, so its clone keeps its own constructor value.
            return value;
        }
    }
}
