// Stand-in for the Unity engine's RuntimePlatform (UnityEngine): the platform the player runs on.
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
        Android = 11
    }
}
