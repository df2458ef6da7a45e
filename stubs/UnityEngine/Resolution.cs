// Stand-in for the Unity engine's Resolution (UnityEngine): a screen size.
namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public override string ToString()
        {
            return width + " x " + height;
        }
    }
}
