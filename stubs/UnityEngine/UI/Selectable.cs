// Stand-in for the Unity engine's UI Selectable and LayoutRebuilder (UnityEngine.UI).
namespace UnityEngine.UI
{
    /// <summary>
    /// Base of the selectable UI widgets.
    /// </summary>
    public class Selectable : MonoBehaviour
    {
    }

    /// <summary>
    /// UI layout; the stand-in lays nothing out, so a rebuild changes nothing.
    /// </summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
