// Stand-in for the Unity engine's ExecuteInEditMode (UnityEngine): lets a MonoBehaviour run in the editor; no effect in the stand-in.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }
}
