/*
 * Builds ScriptableObjects by type: Create makes the instance, names it, gives serializable ones
 * this factory, fills their [Inject] members through the container, then attaches them under the
 * parent. Both constructors assign the new factory to the pooling manager.
 */
using System;
using UnityEngine;
using Zenject;

namespace IXRANEX
{
    public partial class VMSerializableScriptableObject
    {
        /// <summary>
        /// Creates the game's ScriptableObjects: makes the instance, fills its [Inject] members
        /// from the container and hangs it under its parent.
        /// </summary>
        public class VMGenericFactory
        {
            /// <summary>
            /// Set by the container's field injection or by the second constructor; while it is
            /// null, Rebind does nothing.
            /// </summary>
            [Inject]
            private DiContainer Container;

            public VMGenericFactory()
            {
                // Runs for both constructors, because the second one chains to this one.
                VMScriptableObjectsPoolingManager.Instance.Factory = this;
            }

            public VMGenericFactory(DiContainer container) : this()
            {
                Container = container;
            }

            public T Create<T>(VMScriptableObject parent = null, string objectName = null) where T : ScriptableObject
            {
                return (T)Create(typeof(T), parent, objectName);
            }

            public ScriptableObject Create(Type type, VMScriptableObject parent = null, string objectName = null)
            {
                ScriptableObject created = ScriptableObject.CreateInstance(type);
                // A null or empty name falls back to the type's name, e.g. Create<Foo>() gives an
                // object named "Foo".
                created.name = string.IsNullOrEmpty(objectName) ? type.Name : objectName;

                if (created is VMSerializableScriptableObject serializable)
                {
                    // Assigned before Rebind, so the object holds a factory even when Container is
                    // null and no injection happens.
                    serializable.GenericFactory = this;
                }

                Rebind(created);

                if (created is VMSerializableScriptableObject child)
                {
                    // Parenting comes after injection; a null parent on a fresh object returns
                    // early inside SetParent, leaving it a root.
                    child.SetParent(parent, objectName);
                }

                return created;
            }

            /// <summary>
            /// Fills the object's [Inject] members again, e.g. after a load.
            /// </summary>
            public void Rebind(object target)
            {
                // A null container or null target is skipped without error.
                if (Container != null && target != null)
                {
                    Container.Inject(target);
                }
            }
        }
    }
}
