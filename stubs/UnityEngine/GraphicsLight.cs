// Stand-in for the Unity engine's Light and LightShadows (UnityEngine).
namespace UnityEngine
{
    public enum LightShadows
    {
        None = 0,
        Hard = 1
    }

    /// <summary>
    /// A light that keeps its colour, intensity and shadow type; it lights nothing.
    /// </summary>
    public class Light : Behaviour
    {
        [SerializeField] private Color LightColor = Color.white;

        [SerializeField] private float Intensity = 1f;

        [SerializeField] private LightShadows Shadows;

        public Color color
        {
            get { return LightColor; }
            set { LightColor = value; }
        }

        public float intensity
        {
            get { return Intensity; }
            set { Intensity = value; }
        }

        public LightShadows shadows
        {
            get { return Shadows; }
            set { Shadows = value; }
        }
    }
}
