// Stand-in for the Unity engine's RuntimeInitializeOnLoadMethodAttribute (UnityEngine): marks a static method that PlayerLoopRunner.RunInitializers calls once at start.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute()
        {
            loadType = RuntimeInitializeLoadType.AfterSceneLoad;
        }

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        /// <summary>Some callers name the argument runtimeInitializeLoadType.</summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType runtimeInitializeLoadType, bool unused = false)
        {
            loadType = runtimeInitializeLoadType;
        }

        internal RuntimeInitializeLoadType loadType { get; }
    }
}
