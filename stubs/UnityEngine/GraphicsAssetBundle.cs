// Stand-in for the Unity engine's AssetBundle (UnityEngine).
namespace UnityEngine
{
    /// <summary>
    /// A file of packed engine assets. The stand-in has no reader for the engine's bundle
    /// format, so loading a bundle fails (null, with an error logged), as with a damaged file.
    /// </summary>
    public class AssetBundle : Object
    {
        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path)
        {
            Debug.LogError($"Unable to read asset bundle {path}: the engine stand-in cannot load asset bundles.");
            return null;
        }

        public string[] GetAllAssetNames()
        {
            return new string[0];
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
        }
    }
}
