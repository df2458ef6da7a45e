using System;
using System.Collections.Generic;

namespace IXRANEX
{
    /// <summary>
    /// Gives the objects a save starts from; a load fills the existing root of each saved type.
    /// </summary>
    public interface ISerializableRootsProvider
    {
        IEnumerable<VMSerializableScriptableObject> GetRoots();

        /// <summary>
        /// The root of the given type, or null when there is none.
        /// </summary>
        VMSerializableScriptableObject GetRoot(Type type);
    }
}
