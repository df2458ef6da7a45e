// Stand-in for Odin's Unity helpers (Sirenix.Utilities.UnityExtensions): SafeIsUnityNull.
namespace Sirenix.Utilities
{
    public static class UnityExtensions
    {
        /// <summary>
        /// True for null and for a Unity object that has been destroyed.
        /// </summary>
        public static bool SafeIsUnityNull(this object obj)
        {
            if (obj is UnityEngine.Object unityObject)
            {
                return unityObject == null;
            }
            return obj == null;
        }
    }
}
