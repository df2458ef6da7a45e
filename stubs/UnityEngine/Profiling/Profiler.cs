// Stand-in for the Unity engine's Profiler (UnityEngine.Profiling).
namespace UnityEngine.Profiling
{
    /// <summary>
    /// Marks named regions for the engine's profiler; nothing is recorded.
    /// </summary>
    public static class Profiler
    {
        public static void BeginSample(string name)
        {
        }

        public static void EndSample()
        {
        }
    }
}
