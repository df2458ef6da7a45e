// Stand-in for the Unity engine's Coroutine (UnityEngine): a running IEnumerator stepped by the PlayerLoopRunner.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        private readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        private float ResumeTime = float.NegativeInfinity;
        private Coroutine AwaitedCoroutine;
        private int LastStepFrame = -1;
        internal bool IsDone;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            Frames.Push(routine);
        }

        internal void Stop()
        {
            IsDone = true;
            Owner.RunningCoroutines.Remove(this);
        }

        internal bool CanResume()
        {
            if (IsDone || LastStepFrame == Time.frameCount)
            {
                return false;
            }
            if (AwaitedCoroutine != null && !AwaitedCoroutine.IsDone)
            {
                return false;
            }
            return Time.time >= ResumeTime;
        }

        internal void Step()
        {
            LastStepFrame = Time.frameCount;
            AwaitedCoroutine = null;
            ResumeTime = float.NegativeInfinity;
            while (!IsDone)
            {
                IEnumerator top = Frames.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    Stop();
                    return;
                }
                if (IsDone)
                {
                    return;
                }
                if (!moved)
                {
                    Frames.Pop();
                    if (Frames.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is WaitForSeconds wait)
                {
                    ResumeTime = Time.time + wait.Seconds;
                    return;
                }
                if (current is Coroutine other)
                {
                    AwaitedCoroutine = other;
                    return;
                }
                if (current is IEnumerator nested)
                {
                    Frames.Push(nested);
                    continue;
                }
                // Any other yielded value, null included, is treated as a plain wait for the next
                // step, so an AsyncOperation or WaitForEndOfFrame gets no special handling here,
                // unlike Unity, which waits for the operation to finish or for the end of the
                // frame.
                return;
            }
        }
    }
}
