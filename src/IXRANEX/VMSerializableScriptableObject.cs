using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Zenject;

namespace IXRANEX
{
    /// <summary>
    /// Base of every object that the save writes. Objects form a tree through Parent: destroying
    /// an object destroys its children too (unless CanHaveChildren is false), and those children
    /// clean up after themselves as on a destroy of their own.
    /// </summary>
    public partial class VMSerializableScriptableObject : VMScriptableObject
    {
        /// <summary>
        /// Creates objects of the game and fills their dependencies. Kept out of the save.
        /// </summary>
        [Inject]
        [JsonIgnore]
        protected VMGenericFactory GenericFactory;

        private readonly List<VMSerializableScriptableObject> Children = new List<VMSerializableScriptableObject>();

        private bool _InternalDestroy;

        /// <summary>
        /// The object this one belongs to; written to the save (through its backing field) as a
        /// reference.
        /// </summary>
        [field: UnityEngine.SerializeField]
        public VMScriptableObject Parent { get; private set; }

        /// <summary>
        /// True for a destroy that tears the whole game down, when objects skip their own clean-up;
        /// the program ends a game without destroying it, so this stays false.
        /// </summary>
        public bool IsInternalDestroy => _InternalDestroy;

        protected bool InternalDestroy => _InternalDestroy;

        protected VMScriptableObjectsPoolingManager PoolingManager => VMScriptableObjectsPoolingManager.Instance;

        /// <summary>
        /// False for objects with many short-lived children: those children are then not
        /// destroyed with this object.
        /// </summary>
        protected virtual bool CanHaveChildren => true;

        /// <summary>
        /// Moves the object under a new parent.
        /// </summary>
        public void SetParent(VMScriptableObject parent)
        {
            SetParent(parent, null);
        }

        /// <summary>
        /// Moves the object under a new parent. A given name becomes the object's name.
        /// </summary>
        public void SetParent(VMScriptableObject parent, string objectName)
        {
            if (!string.IsNullOrEmpty(objectName))
            {
                name = objectName;
            }

            if (ReferenceEquals(Parent, parent))
            {
                return;
            }

            (Parent as VMSerializableScriptableObject)?.RemoveChild(this);
            Parent = parent;
            (parent as VMSerializableScriptableObject)?.AddChild(this);
        }

        /// <summary>
        /// Destroys the children, then leaves the parent.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            List<VMSerializableScriptableObject> children;
            lock (Children)
            {
                children = new List<VMSerializableScriptableObject>(Children);
                Children.Clear();
            }

            foreach (VMSerializableScriptableObject child in children)
            {
                if (ReferenceEquals(child, null) || child._InternalDestroy || !child)
                {
                    continue;
                }

                child.Parent = null;
                DestroyImmediate(child);
            }

            (Parent as VMSerializableScriptableObject)?.RemoveChild(this);
        }

        /// <summary>
        /// Called after the save has filled the object's fields.
        /// </summary>
        protected virtual void HandleDeserialization(StreamingContext context)
        {
        }

        [OnDeserialized]
        private void OnDeserializedInternal(StreamingContext context)
        {
            (Parent as VMSerializableScriptableObject)?.AddChild(this);
            HandleDeserialization(context);
        }

        private void AddChild(VMSerializableScriptableObject child)
        {
            if (!CanHaveChildren)
            {
                return;
            }

            lock (Children)
            {
                if (!Children.Contains(child))
                {
                    Children.Add(child);
                }
            }
        }

        protected override IReadOnlyList<VMScriptableObject> GetChildren()
        {
            lock (Children)
            {
                return new List<VMScriptableObject>(Children);
            }
        }

        private void RemoveChild(VMSerializableScriptableObject child)
        {
            lock (Children)
            {
                Children.Remove(child);
            }
        }
    }
}
