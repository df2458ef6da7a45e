// Stand-in for the Unity engine's FullScreenMode (UnityEngine): the window mode.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        Windowed = 3
    }
}
