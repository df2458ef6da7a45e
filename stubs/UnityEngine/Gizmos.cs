// Stand-in for the Unity engine's Gizmos (UnityEngine): editor drawing, keeps the color and draws nothing.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }
    }
}
