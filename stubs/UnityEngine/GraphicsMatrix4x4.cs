// Stand-in for the Unity engine's Matrix4x4 (UnityEngine), as mesh bind poses carry it.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A 4x4 matrix; the game only copies bind poses from mesh to mesh.
    /// </summary>
    [Serializable]
    public struct Matrix4x4
    {
    }
}
