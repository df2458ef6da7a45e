// Stand-in for the Unity engine's HideFlags (UnityEngine): editor/save visibility flags kept on an object.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontSave = 52,
        HideAndDontSave = 61
    }
}
