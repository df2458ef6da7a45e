// Stand-in for the Unity engine's HideInInspector (UnityEngine): editor hint, no effect at run time.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class HideInInspector : Attribute
    {
    }
}
