using System;
using System.Collections.Generic;
using UnityEngine;

namespace IXRANEX
{
    /// <summary>
    /// A path into Resources whose object is loaded while anyone asks for it: each loading source
    /// holds it until it releases it, and the last release unloads it.
    /// </summary>
    [Serializable]
    public class VMResourceObject
    {
        [SerializeField]
        private string _Path;

        [NonSerialized]
        private UnityEngine.Object LoadedObject;

        [NonSerialized]
        private HashSet<object> LoadingSources;

        public VMResourceObject()
        {
        }

        public VMResourceObject(string path)
        {
            _Path = path;
        }

        public string GetPath => _Path;

        public void LoadItem<T>(object loadingSource) where T : UnityEngine.Object
        {
            if (LoadingSources == null)
            {
                LoadingSources = new HashSet<object>();
            }

            LoadingSources.Add(loadingSource);

            if (LoadedObject == null && !string.IsNullOrEmpty(_Path))
            {
                LoadedObject = Resources.Load<T>(_Path);
                if (LoadedObject == null)
                {
                    Debug.LogWarning($"Resource not found: [{_Path}]");
                }
            }
        }

        public void ReleaseItem(object loadingSource)
        {
            if (LoadingSources == null || !LoadingSources.Remove(loadingSource))
            {
                return;
            }

            if (LoadingSources.Count == 0)
            {
                LoadedObject = null;
            }
        }

        /// <summary>
        /// The loaded object, or null when nobody loaded it or it is of another type.
        /// </summary>
        public T GetLoadedObject<T>() where T : UnityEngine.Object
        {
            return LoadedObject as T;
        }
    }
}
