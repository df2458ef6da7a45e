// Stand-in for the Unity engine's ThreadPriority (UnityEngine): background loading priority, kept as set.
namespace UnityEngine
{
    public enum ThreadPriority
    {
        Low = 0,
        BelowNormal = 1,
        High = 4
    }
}
