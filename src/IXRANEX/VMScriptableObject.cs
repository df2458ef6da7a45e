using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace IXRANEX
{
    /// <summary>
    /// Base of the game's ScriptableObjects. Each object has a serialization id, made on first
    /// request and kept in the save, by which the save refers to it: JSON writes every
    /// reference to one as "$ref" with that id. The save writes an object's fields, as Unity
    /// does: public ones and those marked [SerializeField] (for an auto-property, on its backing
    /// field, which the naming strategy writes under the property's name); a field marked
    /// [NonSerialized] or [JsonIgnore] is left out, and properties are not written.
    /// </summary>
    [JsonObject(MemberSerialization.Fields, IsReference = true)]
    public class VMScriptableObject : ScriptableObject
    {
        [SerializeField]
        private string SerializationID;

        /// <summary>
        /// The name under which the save's asset descriptions record an asset.
        /// </summary>
        public string GameObjectName => name;

        /// <summary>
        /// The objects hung under this one (a snapshot); none for an object that cannot have
        /// children.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<VMScriptableObject> Children => GetChildren();

        protected virtual IReadOnlyList<VMScriptableObject> GetChildren()
        {
            return Array.Empty<VMScriptableObject>();
        }

        /// <summary>
        /// Returns the object's id, creating it on the first call. Safe to call from several
        /// threads at once.
        /// </summary>
        public string GetSerializationID()
        {
            lock (this)
            {
                if (string.IsNullOrEmpty(SerializationID))
                {
                    SerializationID = Guid.NewGuid().ToString("N");
                }

                return SerializationID;
            }
        }

        /// <summary>
        /// Drops the object's id, so that the next request makes a new one: an object taken from a
        /// pool is a new object of the game and must not share the id of one that is still saved.
        /// </summary>
        internal void ClearSerializationID()
        {
            lock (this)
            {
                SerializationID = null;
            }
        }

        /// <summary>
        /// Destroys this object at once, as Object.DestroyImmediate(this) does.
        /// </summary>
        public void DestroyImmediate()
        {
            DestroyImmediate(this);
        }

        /// <summary>
        /// Called by the engine when the object is destroyed.
        /// </summary>
        public virtual void OnDestroy()
        {
        }
    }
}
