// Stand-in for the Unity engine's Space (UnityEngine): the coordinate space of a transform operation.
namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }
}
