// Stand-in for the Unity engine's Input (UnityEngine): the stand-in has no keyboard, mouse or joystick, so nothing is ever pressed.
namespace UnityEngine
{
    public static class Input
    {
        public static bool simulateMouseWithTouches { get; set; } = true;

        public static Vector3 mousePosition
        {
            get { return Vector3.zero; }
        }

        public static bool anyKeyDown
        {
            get { return false; }
        }

        public static bool GetKey(KeyCode key)
        {
            return false;
        }

        public static float GetAxis(string axisName)
        {
            return 0f;
        }
    }
}
