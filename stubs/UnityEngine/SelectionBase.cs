// Stand-in for the Unity engine's SelectionBase (UnityEngine): editor selection hint, no effect at run time.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class SelectionBase : Attribute
    {
    }
}
