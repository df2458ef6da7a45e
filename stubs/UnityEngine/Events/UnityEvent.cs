// Stand-in for the Unity engine's UnityEvent and UnityEvent<T0> (UnityEngine.Events).
using System;

namespace UnityEngine.Events
{
    /// <summary>
    /// Listeners are set in the editor's scenes, which are not part of this build, and the game adds none from code,
    /// so Invoke calls nothing.
    /// </summary>
    [Serializable]
    public class UnityEvent
    {
        public void Invoke()
        {
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        public void Invoke(T0 arg0)
        {
        }
    }
}
