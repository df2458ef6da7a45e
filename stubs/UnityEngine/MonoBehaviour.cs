// Stand-in for the Unity engine's MonoBehaviour (UnityEngine): scripts whose messages and coroutines the PlayerLoopRunner drives.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Lacks Unity's string overloads of StartCoroutine and StopCoroutine, and its InvokeRepeating,
    /// CancelInvoke and IsInvoking.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool HasAwoken;
        internal bool HasStarted;
        internal bool IsEnabledNotified;
        internal readonly List<Coroutine> RunningCoroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: routine is null");
                return null;
            }
            if (IsDestroyed || ReferenceEquals(OwnerObject, null) || !OwnerObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(this, routine);
            RunningCoroutines.Add(coroutine);
            PlayerLoopRunner.AddCoroutine(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine coroutine in RunningCoroutines.ToArray())
            {
                if (coroutine.Routine == routine)
                {
                    coroutine.Stop();
                }
            }
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && RunningCoroutines.Contains(routine))
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in RunningCoroutines.ToArray())
            {
                coroutine.Stop();
            }
        }

        public void Invoke(string methodName, float time)
        {
            PlayerLoopRunner.ScheduleInvoke(this, methodName, Time.time + time);
        }
    }
}
