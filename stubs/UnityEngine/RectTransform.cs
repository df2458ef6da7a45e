// Stand-in for the Unity engine's RectTransform (UnityEngine): the transform kind of UI objects; the stand-in builds no UI layout, so none is created.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        internal RectTransform()
        {
        }
    }
}
