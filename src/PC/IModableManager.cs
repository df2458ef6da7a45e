/*
 * Exposes asset sets by name or as a list, and refreshes them from file names flagged as additive.
 */
using System;
using System.Collections.Generic;
using IXRANEX;

namespace PC {
    public interface IModableManager {
        public VMAbstractAssetSet GetAssetSet(string assetName);
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive);
        public List<VMAbstractAssetSet> GetAssetSets();
    }
}
