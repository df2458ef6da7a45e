using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace IXRANEX
{
    /// <summary>
    /// The assets that a save refers to by type and name instead of writing them: the assets
    /// added here, the assets of the added asset sets, the sets themselves, and every
    /// ScriptableObject of the game that is not a serializable runtime object. Managers and other
    /// serializable objects made from content (not at runtime) must be added with AddAsset, or
    /// the save writes them like runtime objects.
    /// </summary>
    public class VMSerializationAssetDatabase : VMScriptableObject
    {
        [SerializeField]
        private List<VMScriptableObject> _Assets = new List<VMScriptableObject>();

        [SerializeField]
        private List<VMAbstractAssetSet> _AssetSets = new List<VMAbstractAssetSet>();

        private HashSet<VMScriptableObject> CachedAssets;

        public void AddAsset(VMScriptableObject asset)
        {
            if (asset != null && !_Assets.Contains(asset))
            {
                _Assets.Add(asset);
                CachedAssets = null;
            }
        }

        public void AddAssetSet(VMAbstractAssetSet assetSet)
        {
            if (assetSet != null && !_AssetSets.Contains(assetSet))
            {
                _AssetSets.Add(assetSet);
                CachedAssets = null;
            }
        }

        public bool IsAsset(VMScriptableObject scriptableObject)
        {
            if (!scriptableObject)
            {
                return false;
            }

            if (!(scriptableObject is VMSerializableScriptableObject))
            {
                return true;
            }

            if (CachedAssets == null)
            {
                CachedAssets = GetAllAssets();
            }

            return CachedAssets.Contains(scriptableObject);
        }

        /// <summary>
        /// Finds the asset of the given type (or a subtype) with the given name: among the added
        /// assets and sets first, then among the live objects that count as assets.
        /// </summary>
        public bool TryGetAsset(Type type, string assetName, out VMScriptableObject asset)
        {
            asset = GetAllAssets().FirstOrDefault(candidate => candidate && type.IsInstanceOfType(candidate) && candidate.name == assetName);
            if (asset == null)
            {
                asset = Resources.FindObjectsOfTypeAll<VMScriptableObject>()
                    .Where(candidate => type.IsInstanceOfType(candidate) && candidate.name == assetName && IsAsset(candidate))
                    .OrderBy(candidate => candidate.GetType() == type ? 0 : 1)
                    .FirstOrDefault();
            }

            return asset != null;
        }

        /// <summary>
        /// The number of assets, as text.
        /// </summary>
        public string QuantityChecksum => GetAllAssets().Count.ToString();

        /// <summary>
        /// An MD5 over the sorted type and name of every asset: it changes when the content
        /// changes.
        /// </summary>
        public string TotalChecksum
        {
            get
            {
                IEnumerable<string> descriptions = GetAllAssets()
                    .Where(asset => asset)
                    .Select(asset => asset.GetType().FullName + ":" + asset.name)
                    .OrderBy(description => description, StringComparer.Ordinal);
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", descriptions)));
                    StringBuilder builder = new StringBuilder();
                    foreach (byte value in hash)
                    {
                        builder.Append(value.ToString("x2"));
                    }

                    return builder.ToString();
                }
            }
        }

        private HashSet<VMScriptableObject> GetAllAssets()
        {
            HashSet<VMScriptableObject> assets = new HashSet<VMScriptableObject>(_Assets.Where(asset => asset != null));
            foreach (VMAbstractAssetSet assetSet in _AssetSets)
            {
                if (assetSet == null)
                {
                    continue;
                }

                assets.Add(assetSet);
                foreach (object asset in assetSet.GetUntypedAssets())
                {
                    if (asset is VMScriptableObject scriptableObject)
                    {
                        assets.Add(scriptableObject);
                    }
                }
            }

            return assets;
        }
    }
}
