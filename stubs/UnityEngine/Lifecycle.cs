// Part of the Unity engine stand-in (UnityEngine): sends MonoBehaviour/ScriptableObject messages (Awake, OnEnable, OnDisable, OnDestroy, ...) by reflection as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();

        #region Messages

        internal static MethodInfo FindMessage(Type type, string methodName)
        {
            if (MessageCache.TryGetValue((type, methodName), out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                found = current.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    break;
                }
            }
            MessageCache[(type, methodName)] = found;
            return found;
        }

        internal static bool HasMessage(Object target, string methodName)
        {
            return FindMessage(target.GetType(), methodName) != null;
        }

        internal static object Send(Object target, string methodName)
        {
            MethodInfo method = FindMessage(target.GetType(), methodName);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
            return null;
        }

        internal static bool SendMessageTo(MonoBehaviour target, string methodName)
        {
            if (FindMessage(target.GetType(), methodName) == null)
            {
                return false;
            }
            Send(target, methodName);
            return true;
        }

        #endregion

        #region ScriptableObject

        internal static void AwakeScriptableObject(ScriptableObject instance)
        {
            Send(instance, "Awake");
            if (Object.IsAlive(instance))
            {
                instance.IsEnabledNotified = true;
                Send(instance, "OnEnable");
            }
        }

        internal static void DestroyScriptableObject(ScriptableObject instance)
        {
            if (instance.IsEnabledNotified)
            {
                instance.IsEnabledNotified = false;
                Send(instance, "OnDisable");
            }
            Send(instance, "OnDestroy");
            instance.Unregister();
        }

        #endregion

        #region Activation

        internal static List<GameObject> CaptureActiveStates(GameObject root)
        {
            List<GameObject> subtree = new List<GameObject>();
            CollectSubtree(root, subtree);
            return subtree;
        }

        private static void CollectSubtree(GameObject go, List<GameObject> subtree)
        {
            subtree.Add(go);
            foreach (Transform child in go.transform.Children.ToList())
            {
                CollectSubtree(child.gameObject, subtree);
            }
        }

        internal static void ApplyActiveChanges(List<GameObject> subtree)
        {
            foreach (GameObject go in subtree)
            {
                if (go.IsDestroyed)
                {
                    continue;
                }
                bool active = go.activeInHierarchy;
                foreach (Component component in go.Components.ToList())
                {
                    if (component is MonoBehaviour behaviour && !behaviour.IsDestroyed)
                    {
                        if (active)
                        {
                            ActivateBehaviour(behaviour);
                        }
                        else
                        {
                            DeactivateBehaviour(behaviour, true);
                        }
                    }
                }
            }
        }

        private static void ActivateBehaviour(MonoBehaviour behaviour)
        {
            if (!behaviour.HasAwoken)
            {
                behaviour.HasAwoken = true;
                PlayerLoopRunner.RegisterBehaviour(behaviour);
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.IsEnabledNotified && behaviour.isActiveAndEnabled)
            {
                behaviour.IsEnabledNotified = true;
                Send(behaviour, "OnEnable");
            }
        }

        private static void DeactivateBehaviour(MonoBehaviour behaviour, bool stopCoroutines)
        {
            if (stopCoroutines)
            {
                foreach (Coroutine coroutine in behaviour.RunningCoroutines.ToArray())
                {
                    coroutine.Stop();
                }
            }
            if (behaviour.IsEnabledNotified)
            {
                behaviour.IsEnabledNotified = false;
                Send(behaviour, "OnDisable");
            }
        }

        internal static void OnComponentAdded(Component component)
        {
            if (component is MonoBehaviour behaviour && component.gameObject.activeInHierarchy)
            {
                ActivateBehaviour(behaviour);
            }
        }

        internal static void OnEnabledChanged(Behaviour component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.IsDestroyed || ReferenceEquals(behaviour.OwnerObject, null) || !behaviour.OwnerObject.activeInHierarchy)
            {
                return;
            }
            if (behaviour.enabled)
            {
                ActivateBehaviour(behaviour);
            }
            else
            {
                DeactivateBehaviour(behaviour, false);
            }
        }

        #endregion

        #region Destruction

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.IsDestroyed)
            {
                return;
            }
            foreach (Transform child in go.transform.Children.ToList())
            {
                DestroyGameObject(child.gameObject);
            }
            foreach (Component component in go.Components.ToList())
            {
                if (!(component is Transform))
                {
                    DestroyComponent(component);
                }
            }
            go.transform.DetachFromParent();
            go.transform.Unregister();
            go.Unregister();
        }

        internal static void DestroyComponent(Component component)
        {
            if (component.IsDestroyed)
            {
                return;
            }
            if (component is MonoBehaviour behaviour)
            {
                DeactivateBehaviour(behaviour, true);
                if (behaviour.HasAwoken)
                {
                    Send(behaviour, "OnDestroy");
                }
                PlayerLoopRunner.CancelInvokes(behaviour);
            }
            if (!ReferenceEquals(component.OwnerObject, null))
            {
                component.OwnerObject.RemoveComponent(component);
            }
            component.Unregister();
        }

        #endregion
    }
}
