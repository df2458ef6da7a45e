using UnityEngine;

namespace IXRANEX
{
    /// <summary>
    /// Null checks for engine objects that treat a destroyed object as missing.
    /// </summary>
    public static class VMObjectExtensionMethods
    {
        /// <summary>
        /// True when the object exists and has not been destroyed.
        /// </summary>
        public static bool IsSome(this Object obj)
        {
            return obj != null;
        }
    }
}
