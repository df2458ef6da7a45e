using UnityEngine;
using UnityQuickSheet;

namespace IXRANEX
{
    /// <summary>
    /// A runtime object made from an asset. The save keeps the asset as a reference by name.
    /// </summary>
    public class VMAssetInstance<TAsset, TTuple, TInstance> : VMSerializableScriptableObject
        where TAsset : VMAsset<TTuple>
        where TTuple : class
        where TInstance : VMAssetInstance<TAsset, TTuple, TInstance>
    {
        [SerializeField]
        private TAsset _Asset;

        public TAsset Asset => _Asset;

        /// <summary>
        /// The row of the asset, or null while no asset is set.
        /// </summary>
        public TTuple Data => _Asset != null ? _Asset.Data : null;

        /// <summary>
        /// The ID of the asset's row, or null while no asset is set.
        /// </summary>
        public string GetId()
        {
            return Data is IBaseData data ? data.ID : null;
        }

        public virtual void Initialize(TAsset asset)
        {
            _Asset = asset;
        }
    }
}
