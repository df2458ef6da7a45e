using System;
using System.Collections.Generic;

namespace IXRANEX
{
    /// <summary>
    /// Hands out objects of the game, reusing IVMPoolable objects that were returned to it.
    /// </summary>
    public class VMScriptableObjectsPoolingManager
    {
        private static VMScriptableObjectsPoolingManager _Instance;

        private readonly Dictionary<Type, Stack<VMSerializableScriptableObject>> Pools = new Dictionary<Type, Stack<VMSerializableScriptableObject>>();

        private VMSerializableScriptableObject.VMGenericFactory _Factory;

        public static VMScriptableObjectsPoolingManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new VMScriptableObjectsPoolingManager();
                }

                return _Instance;
            }
        }

        /// <summary>
        /// The factory that makes new objects; the last factory created takes this place.
        /// </summary>
        internal VMSerializableScriptableObject.VMGenericFactory Factory
        {
            get
            {
                if (_Factory == null)
                {
                    _Factory = new VMSerializableScriptableObject.VMGenericFactory();
                }

                return _Factory;
            }
            set
            {
                _Factory = value;
            }
        }

        public T Create<T>(VMScriptableObject parent = null, string objectName = null) where T : VMSerializableScriptableObject
        {
            return (T)Create(typeof(T), true, typeof(T), parent, objectName);
        }

        /// <summary>
        /// Takes a pooled object kept under poolType when usePool is set and the pool has one, with a
        /// fresh serialization id; otherwise the factory makes a new object of type.
        /// </summary>
        public VMSerializableScriptableObject Create(Type type, bool usePool, Type poolType, VMScriptableObject parent, string objectName = null)
        {
            if (usePool)
            {
                VMSerializableScriptableObject pooled = null;
                lock (Pools)
                {
                    if (Pools.TryGetValue(poolType ?? type, out Stack<VMSerializableScriptableObject> pool))
                    {
                        while (pool.Count > 0 && pooled == null)
                        {
                            VMSerializableScriptableObject candidate = pool.Pop();
                            if (candidate)
                            {
                                pooled = candidate;
                            }
                        }
                    }
                }

                if (pooled != null)
                {
                    pooled.ClearSerializationID();
                    pooled.SetParent(parent, objectName);
                    return pooled;
                }
            }

            return (VMSerializableScriptableObject)Factory.Create(type, parent, objectName);
        }

        /// <summary>
        /// Clears a poolable object and keeps it for the next Create of its type; other objects
        /// are destroyed.
        /// </summary>
        public void ReturnToPool(VMSerializableScriptableObject pooledObject)
        {
            if (!pooledObject)
            {
                return;
            }

            if (!(pooledObject is IVMPoolable poolable))
            {
                UnityEngine.Object.DestroyImmediate(pooledObject);
                return;
            }

            poolable.OnReturnToPool();
            pooledObject.SetParent(null);

            lock (Pools)
            {
                Type type = pooledObject.GetType();
                if (!Pools.TryGetValue(type, out Stack<VMSerializableScriptableObject> pool))
                {
                    pool = new Stack<VMSerializableScriptableObject>();
                    Pools.Add(type, pool);
                }

                if (!pool.Contains(pooledObject))
                {
                    pool.Push(pooledObject);
                }
            }
        }
    }
}
