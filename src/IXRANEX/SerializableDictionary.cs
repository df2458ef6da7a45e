using System;
using System.Collections.Generic;

namespace IXRANEX
{
    /// <summary>
    /// A dictionary that Unity's inspector and the save can both hold.
    /// </summary>
    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
