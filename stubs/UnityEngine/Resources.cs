// Stand-in for the Unity engine's Resources (UnityEngine): lookups over the objects in memory; loads find nothing.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>All live objects of a type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindAll(typeof(T), true).Cast<T>().ToArray();
        }

        /// <summary>
        /// Only assets the stand-in can build from a file load: none of the types src asks for
        /// (sprites) has a file form here, so those come back null, as for a missing path.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            return null;
        }
    }
}
