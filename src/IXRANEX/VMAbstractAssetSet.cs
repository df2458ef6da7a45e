using System.Collections.Generic;

namespace IXRANEX
{
    /// <summary>
    /// A set of assets made from one worksheet, seen without its asset and row types (mods swap
    /// the assets of a set through this view).
    /// </summary>
    public abstract class VMAbstractAssetSet : VMScriptableObject
    {
        public abstract string GetWorksheetName();

        /// <summary>
        /// A new list holding the set's assets.
        /// </summary>
        public abstract List<object> GetUntypedAssets();

        /// <summary>
        /// Replaces the set's assets with the given ones, which must be of the set's asset type.
        /// </summary>
        public abstract void SetAssetSet(List<object> assets);
    }
}
