// Stand-in for the Unity engine's GameObject (UnityEngine): an in-memory object holding components and a transform.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool ActiveSelfFlag = true;
        private Transform OwnTransform;

        /// <summary>Set while Instantiate builds a copy: no messages are sent until the copy is complete.</summary>
        private bool IsDormant;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, true, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, true, false)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        internal GameObject(string name, bool activeSelf, bool dormant)
        {
            this.name = name;
            ActiveSelfFlag = activeSelf;
            IsDormant = dormant;
            OwnTransform = new Transform();
            OwnTransform.Attach(this);
            Components.Add(OwnTransform);
        }

        public Transform transform
        {
            get { return OwnTransform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for other
        /// values.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>Every object lives in the active scene.</summary>
        public Scene scene
        {
            get { return SceneManager.GetActiveScene(); }
        }

        public bool activeSelf
        {
            get { return ActiveSelfFlag; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (!ActiveSelfFlag || IsDestroyed || IsDormant)
                {
                    return false;
                }
                Transform parent = OwnTransform.ParentTransform;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        internal void ActivateClone()
        {
            IsDormant = false;
        }

        public void SetActive(bool value)
        {
            if (ActiveSelfFlag == value || IsDestroyed)
            {
                return;
            }
            List<GameObject> before = Lifecycle.CaptureActiveStates(this);
            ActiveSelfFlag = value;
            Lifecycle.ApplyActiveChanges(before);
        }

        #region Components

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return OwnTransform;
            }
            foreach (RequireComponent requirement in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(requirement.RequiredType) == null)
                {
                    AddComponent(requirement.RequiredType);
                }
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            Components.Add(component);
            Lifecycle.OnComponentAdded(component);
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            Components.Remove(component);
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in Components)
            {
                if (!component.IsDestroyed && type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }

        internal T[] GetComponents<T>()
        {
            return Components.Where(c => !c.IsDestroyed).OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> results = new List<T>();
            CollectInChildren(this, includeInactive, results);
            return results.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            results.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children.ToList())
            {
                CollectInChildren(child.gameObject, includeInactive, results);
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> results = new List<T>();
            for (Transform current = OwnTransform; !ReferenceEquals(current, null); current = current.ParentTransform)
            {
                GameObject go = current.gameObject;
                if (includeInactive || go.activeInHierarchy)
                {
                    results.AddRange(go.GetComponents<T>());
                }
            }
            return results.ToArray();
        }

        #endregion

        public void BroadcastMessage(string methodName, SendMessageOptions options)
        {
            bool received = false;
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(false))
            {
                received |= Lifecycle.SendMessageTo(behaviour, methodName);
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
            }
        }

        internal override void DestroyNow()
        {
            Lifecycle.DestroyGameObject(this);
        }
    }
}
