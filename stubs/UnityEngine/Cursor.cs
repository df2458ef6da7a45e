// Stand-in for the Unity engine's Cursor (UnityEngine): keeps the visibility and lock mode set on it.
namespace UnityEngine
{
    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }
}
