/*
 * Runs coroutines on behalf of a ScriptableObject by creating a persistent GameObject with a
 * PCCoroutineHost and starting or stopping routines on that host. The host is created by the
 * Zenject-injected Initialize, so it must have run before any start or cancel call. DelayedCall
 * wraps a callback in a routine that waits scaled or real seconds first. DebugMode adds log lines
 * around each start, cancel and callback.
 */
using ModestTree;
using Newtonsoft.Json;
using Sirenix.Utilities;
using System;
using System.Collections;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    [JsonIgnoreSerialization]
    [CreateAssetMenu(fileName = "PCCoroutineManager", menuName = "PC/CoroutineManager")]
    public class PCCoroutineManager : VMSerializableScriptableObject
    {
        /// <summary>
        /// Kept out of JSON; it refers to a scene object made at runtime by
        /// InitializeCoroutineHost.
        /// </summary>
        [JsonIgnore]
        PCCoroutineHost CoroutineHost = null;

        public bool DebugMode = false;

        [Inject]
        void Initialize()
        {
            InitializeCoroutineHost();
        }

        public Coroutine DelayedCall(float delayInSeconds, Action callback, bool useUnscaledTime = false)
        {
            if (DebugMode)
            {
                Debug.Log("Delayed StartCoroutine " + callback.ToDebugString());
            }

            return CoroutineHost.StartCoroutine(DelayedCallCoroutine(delayInSeconds, callback, useUnscaledTime));
        }

        public Coroutine CreateCoroutine(IEnumerator routine)
        {
            if (DebugMode)
            {
                Debug.Log("StartCoroutine " + routine);
            }

            return CoroutineHost.StartCoroutine(routine);
        }

        public void CancelCoroutine(IEnumerator routine)
        {
            string routineName = null;
            if (DebugMode)
            {
                routineName = routine.ToString();
                Debug.Log("CancelCoroutine " + routineName);
            }

            // Stopping by IEnumerator only matches the enumerator instance that was passed to
            // StartCoroutine.
            CoroutineHost.StopCoroutine(routine);

            if (DebugMode)
            {
                Debug.Log("CancelCoroutine Done " + routineName);
            }
        }

        public void CancelCoroutine(Coroutine coroutine)
        {
            // Returns without effect when no coroutine is given or when the manager or its host
            // has already been destroyed.
            if (coroutine == null || this.SafeIsUnityNull() || CoroutineHost.SafeIsUnityNull())
            {
                return;
            }

            string routineName = null;
            if (DebugMode)
            {
                routineName = coroutine.ToString();
                Debug.Log("CancelCoroutine " + routineName);
            }

            CoroutineHost.StopCoroutine(coroutine);

            if (DebugMode)
            {
                Debug.Log("CancelCoroutine Done " + routineName);
            }
        }

        IEnumerator DelayedCallCoroutine(float delayInSeconds, Action callback, bool useUnscaledTime)
        {
            // A real-time wait ignores Time.timeScale, so it still finishes while the game is
            // paused at scale 0.
            if (useUnscaledTime)
            {
                yield return new WaitForSecondsRealtime(delayInSeconds);
            }
            else
            {
                yield return new WaitForSeconds(delayInSeconds);
            }

            if (callback != null)
            {
                string callbackName = null;
                if (DebugMode)
                {
                    callbackName = callback.ToDebugString();
                    Debug.Log("DelayedCallCoroutine callback: " + callbackName);
                }

                // The callback runs on the host after the wait; a null callback is skipped by the
                // check above.
                callback?.Invoke();

                if (DebugMode)
                {
                    Debug.Log("DelayedCallCoroutine Done callback: " + callbackName);
                }
            }
        }

        void InitializeCoroutineHost()
        {
            // Stops repeated injection from creating a second host object.
            if (CoroutineHost != null)
            {
                return;
            }

            var gameObject = new GameObject("CoroutineHost");
            // The host survives scene loads, so routines started on it keep running across them.
            DontDestroyOnLoad(gameObject);

            CoroutineHost = gameObject.AddComponent<PCCoroutineHost>();
        }
    }
}
