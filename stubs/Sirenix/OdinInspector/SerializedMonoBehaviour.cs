// Stand-in for Odin's SerializedMonoBehaviour (Sirenix.OdinInspector): a MonoBehaviour base; the stand-in keeps field values in memory, so nothing more is needed.
namespace Sirenix.OdinInspector
{
    public abstract class SerializedMonoBehaviour : UnityEngine.MonoBehaviour
    {
    }
}
