// Stand-in for the Unity engine's SpaceAttribute (UnityEngine): inspector spacing, no effect at run time.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct, Inherited = true, AllowMultiple = true)]
    public class SpaceAttribute : Attribute
    {
    }
}
