// Stand-in for the Unity engine's Object (UnityEngine): base of all engine objects, with Unity-style null semantics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int NextInstanceId = 1;
        private static readonly LinkedList<Object> LiveObjects = new LinkedList<Object>();

        private readonly LinkedListNode<Object> RegistryNode;
        private int InstanceId;
        private string ObjectName = string.Empty;
        internal bool IsDestroyed;
        internal bool IsDestroyPending;

        public Object()
        {
            // The registry is locked: the game's load fills objects on pool threads, which look
            // assets up among the live objects while the main thread creates more.
            lock (LiveObjects)
            {
                InstanceId = NextInstanceId++;
                RegistryNode = LiveObjects.AddLast(this);
            }
        }

        public string name
        {
            get
            {
                if (this is Component component && !ReferenceEquals(component.OwnerObject, null))
                {
                    return component.OwnerObject.name;
                }
                return ObjectName;
            }
            set
            {
                if (this is Component component && !ReferenceEquals(component.OwnerObject, null))
                {
                    component.OwnerObject.name = value;
                    return;
                }
                ObjectName = value ?? string.Empty;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return InstanceId;
        }

        public override int GetHashCode()
        {
            return InstanceId;
        }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return !IsAlive(this);
            }
            Object otherObject = other as Object;
            if (ReferenceEquals(otherObject, null))
            {
                return false;
            }
            return CompareObjects(this, otherObject);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        internal static bool IsAlive(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.IsDestroyed;
        }

        private static bool CompareObjects(Object a, Object b)
        {
            bool aAlive = IsAlive(a);
            bool bAlive = IsAlive(b);
            if (!aAlive && !bAlive)
            {
                return true;
            }
            if (!aAlive || !bAlive)
            {
                return false;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b)
        {
            return CompareObjects(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !CompareObjects(a, b);
        }

        public static implicit operator bool(Object obj)
        {
            return IsAlive(obj);
        }

        internal void Unregister()
        {
            IsDestroyed = true;
            lock (LiveObjects)
            {
                if (RegistryNode.List != null)
                {
                    LiveObjects.Remove(RegistryNode);
                }
            }
        }

        #region Destroy

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.IsDestroyPending)
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj.IsDestroyPending = true;
            PlayerLoopRunner.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        /// <summary>
        /// The allowDestroyingAssets argument is ignored, so assets are destroyed either way; Unity
        /// logs an error and keeps an asset when it is false.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            Unregister();
        }

        /// <summary>
        /// Unity also warns when the target is neither a root GameObject nor a component on one;
        /// nothing is checked here.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // One scene only in the stand-in: every object already survives.
        }

        #endregion

        #region Find

        private static bool IsFindable(Object obj, bool includeInactive)
        {
            if (includeInactive)
            {
                return true;
            }
            if (obj is Component component)
            {
                return !ReferenceEquals(component.OwnerObject, null) && component.OwnerObject.activeInHierarchy;
            }
            if (obj is GameObject go)
            {
                return go.activeInHierarchy;
            }
            return true;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            List<Object> result = new List<Object>();
            lock (LiveObjects)
            {
                foreach (Object obj in LiveObjects)
                {
                    if (!obj.IsDestroyed && type.IsInstanceOfType(obj) && IsFindable(obj, includeInactive))
                    {
                        result.Add(obj);
                    }
                }
            }
            return result;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindAll(typeof(T), false).FirstOrDefault();
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return (T)FindAll(typeof(T), includeInactive).FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>(false);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return FindAll(type, false).ToArray();
        }

        #endregion

        #region Instantiate

        /// <summary>
        /// Unity also offers Instantiate(original, parent, instantiateInWorldSpace), which this
        /// stub lacks.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, true, position, rotation);
        }

        private static Object CloneObject(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject || original is Component)
            {
                GameObject sourceGo = original is GameObject g ? g : ((Component)original).gameObject;
                GameObject clone = ObjectCloner.CloneHierarchy(sourceGo, parent, worldSpace, position, rotation, out Dictionary<Object, Object> map);
                return original is GameObject ? clone : map[original];
            }
            return ObjectCloner.CloneAsset(original);
        }

        #endregion
    }
}
