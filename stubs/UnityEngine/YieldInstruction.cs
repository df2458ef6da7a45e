// Stand-in for the Unity engine's YieldInstruction (UnityEngine): base of the values a coroutine yields.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
