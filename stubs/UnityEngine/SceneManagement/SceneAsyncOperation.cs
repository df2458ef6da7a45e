// Stand-in for the Unity engine's AsyncOperation (UnityEngine), as the scene loads return it.
namespace UnityEngine
{
    /// <summary>
    /// An operation that the stand-in completes before handing it out.
    /// </summary>
    public class AsyncOperation
    {
    }
}
