/*
 * A ScriptableObject that wraps a serialized set of building UI category assets and looks
 * categories up by ID or orders them by UiIndex. The Logistics and HighNeeds lookups are stored in
 * fields the first time they succeed. RefreshAssets passes its flag on to the set.
 */
using IXRANEX;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

namespace PC
{
    [CreateAssetMenu(fileName = "BuildingCategoriesAssets", menuName = "PC/BuildingCategoriesAssets")]
    public class BuildingCategoriesAssets : VMScriptableObject
    {
        [field: SerializeField] public PCBuildingUICategoryAssetSet CategoryAssetSet { get; private set; }

        /// <summary>
        /// Cache for the Logistics lookup. It is NonSerialized, so it is never saved into the asset
        /// and starts empty in each session.
        /// </summary>
        [NonSerialized] PCBuildingUiCategoryAsset LogisticsCategoryAsset;
        public PCBuildingUiCategoryAsset GetLogisticsCategoryAsset()
        {
            if (LogisticsCategoryAsset == null)
            {
                // If the lookup yields null, the field stays null and the search runs again on the
                // next call.
                LogisticsCategoryAsset = CategoryAssetSet.GetAssets().Find(asset => asset.Data.ID.Equals("Logistics"));
            }

            return LogisticsCategoryAsset;
        }
        
        [NonSerialized] PCBuildingUiCategoryAsset HighNeedsCategoryAsset;
        public PCBuildingUiCategoryAsset GetHighNeedsCategoryAsset()
        {
            if (HighNeedsCategoryAsset == null)
            {
                HighNeedsCategoryAsset = CategoryAssetSet.GetAssets().Find(asset => asset.Data.ID.Equals("HighNeeds"));
            }
            
            return HighNeedsCategoryAsset;
        }

        public void RefreshAssets(bool isAdditive = false)
        {
            CategoryAssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive);
        }

        /// <summary>
        /// Linear scan that returns the first asset whose ID equals categoryId exactly, or null
        /// when none matches. Unlike the two getters above, nothing is cached.
        /// </summary>
        public PCBuildingUiCategoryAsset GetCategory(string categoryId)
        {
            foreach (var asset in CategoryAssetSet.GetAssets())
            {
                if (asset.Data.ID.Equals(categoryId)) return asset;
            }

            return null;
        }
        
        /// <summary>
        /// OrderBy is deferred and stable: the sort runs when the result is enumerated, and
        /// categories with equal UiIndex keep their order from the set.
        /// </summary>
        public IEnumerable<PCBuildingUiCategoryAsset> GetOrderedCategoriesByUiIndex()
        {
            return CategoryAssetSet.GetAssets().OrderBy(c => c.UiIndex);
        }
    }
}
