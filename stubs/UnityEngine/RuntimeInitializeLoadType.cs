// Stand-in for the Unity engine's RuntimeInitializeLoadType (UnityEngine): when a [RuntimeInitializeOnLoadMethod] runs; PlayerLoopRunner calls them in this order.
using System;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4
    }
}
