// Stand-in for Odin's SerializedScriptableObject (Sirenix.OdinInspector): a ScriptableObject base; the stand-in keeps field values in memory, so nothing more is needed.
namespace Sirenix.OdinInspector
{
    public abstract class SerializedScriptableObject : UnityEngine.ScriptableObject
    {
    }
}
