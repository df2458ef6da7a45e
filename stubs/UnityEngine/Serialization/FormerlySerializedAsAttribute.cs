// Stand-in for the Unity engine's FormerlySerializedAsAttribute (UnityEngine.Serialization).
using System;

namespace UnityEngine.Serialization
{
    /// <summary>
    /// Names an older name under which a field's value may have been saved.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
            OldName = oldName;
        }

        private readonly string OldName;
    }
}
