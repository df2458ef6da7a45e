// Stand-in for the Unity engine's SceneManager, Scene and LoadSceneMode (UnityEngine.SceneManagement).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    /// <summary>
    /// A handle to a scene. Scenes hold no content of their own: every GameObject lives in the
    /// active scene, and a scene loaded additively is empty. A scene's name is the file name of
    /// its path without ".unity".
    /// </summary>
    public struct Scene : IEquatable<Scene>
    {
        private readonly int Handle;

        internal Scene(int handle)
        {
            Handle = handle;
        }

        private SceneManager.SceneRecord Record
        {
            get { return SceneManager.GetRecord(Handle); }
        }

        public string name
        {
            get { return Record != null ? Record.Name : null; }
        }

        public bool isLoaded
        {
            get { return Record != null && Record.IsLoaded; }
        }

        public bool IsValid()
        {
            return Record != null;
        }

        /// <summary>
        /// The loaded GameObjects without a parent; only the active scene has any.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            if (isLoaded && Handle == SceneManager.GetActiveScene().Handle)
            {
                foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true))
                {
                    if (go.transform.parent == null)
                    {
                        roots.Add(go);
                    }
                }
            }
            return roots.ToArray();
        }

        public bool Equals(Scene other)
        {
            return Handle == other.Handle;
        }

        public override bool Equals(object obj)
        {
            return obj is Scene other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Handle;
        }
    }

    /// <summary>
    /// Keeps the scenes by name. Loads and unloads complete at once. The first active scene is
    /// the unnamed one that exists before any load.
    /// </summary>
    public static class SceneManager
    {
        internal sealed class SceneRecord
        {
            public string Name;
            public string Path;
            public bool IsLoaded;
        }

        private static readonly Dictionary<int, SceneRecord> Records = new Dictionary<int, SceneRecord>();

        private static int NextHandle = 1;

        private static int ActiveHandle = CreateRecord(string.Empty, string.Empty);

        private static int CreateRecord(string name, string path)
        {
            int handle = NextHandle++;
            Records[handle] = new SceneRecord { Name = name, Path = path, IsLoaded = true };
            return handle;
        }

        internal static SceneRecord GetRecord(int handle)
        {
            return Records.TryGetValue(handle, out SceneRecord record) ? record : null;
        }

        private static string NameFromPath(string scenePath)
        {
            return Path.GetFileNameWithoutExtension(scenePath ?? string.Empty);
        }

        public static Scene GetActiveScene()
        {
            return new Scene(ActiveHandle);
        }

        /// <summary>
        /// The loaded scene with this path, or with the path's file name as its name; an
        /// invalid scene when none is loaded.
        /// </summary>
        public static Scene GetSceneByPath(string scenePath)
        {
            string name = NameFromPath(scenePath);
            foreach (KeyValuePair<int, SceneRecord> pair in Records)
            {
                if (pair.Value.IsLoaded && (pair.Value.Path == scenePath || (pair.Value.Path.Length == 0 && pair.Value.Name == name)))
                {
                    return new Scene(pair.Key);
                }
            }
            return new Scene(0);
        }

        /// <summary>
        /// Creates an empty scene with this name (a path's file name when a path is given).
        /// Single mode makes it the active scene and unloads the others; the objects stay, since
        /// they all belong to the active scene.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            bool isPath = sceneName.EndsWith(".unity", StringComparison.Ordinal);
            string name = isPath ? NameFromPath(sceneName) : sceneName;
            int handle = CreateRecord(name, isPath ? sceneName : string.Empty);
            if (mode == LoadSceneMode.Single)
            {
                foreach (KeyValuePair<int, SceneRecord> pair in Records)
                {
                    if (pair.Key != handle)
                    {
                        pair.Value.IsLoaded = false;
                    }
                }
                ActiveHandle = handle;
            }
        }

        /// <summary>
        /// Unloads the scene; the operation is already done when returned. The active scene
        /// cannot be unloaded while it is the only one loaded.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneRecord record = scene.IsValid() ? GetRecord(scene.GetHashCode()) : null;
            if (record == null || !record.IsLoaded)
            {
                return null;
            }
            if (scene.GetHashCode() == ActiveHandle)
            {
                int other = 0;
                foreach (KeyValuePair<int, SceneRecord> pair in Records)
                {
                    if (pair.Key != ActiveHandle && pair.Value.IsLoaded)
                    {
                        other = pair.Key;
                        break;
                    }
                }
                if (other == 0)
                {
                    return null;
                }
                ActiveHandle = other;
            }
            record.IsLoaded = false;
            return new AsyncOperation();
        }
    }
}
