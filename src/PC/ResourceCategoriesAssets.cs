/*
 * Holds the resource category asset set plus three named categories, and looks categories up by
 * ID. RefreshAssets passes straight through to the set, ResourceCategories exposes the set's data,
 * and GetCategory scans the set's assets for a matching data ID.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "ResourceCategoriesAssets", menuName = "PC/ResourceCategoriesAssets")]
    public class ResourceCategoriesAssets : VMScriptableObject
    {
        [field: SerializeField] public PCResourceUICategoryAssetSet CategoryAssetSet { get; private set; }
        [field: SerializeField] public PCResourceUiCategoryAsset HumanResourceCategory { get; private set; }
        [field: SerializeField] public PCResourceUiCategoryAsset TechResourceCategory { get; private set; }
        [field: SerializeField] public PCResourceUiCategoryAsset TribeTemplateCategory { get; private set; }

        public ResourceCategories ResourceCategories => CategoryAssetSet.Data;

        public void RefreshAssets(bool isAdditive = false)
        {
            CategoryAssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive);
        }

        public PCResourceUiCategoryAsset GetCategory(string categoryId)
        {
            // The first match wins if IDs repeat. An unknown ID logs an error and returns null
            // rather than throwing.
            var category = CategoryAssetSet.GetAssets().FirstOrDefault(a => a.Data.ID == categoryId);

            // This uses Unity's object truth test, so a destroyed asset also counts as missing.
            if (!category)
            {
                Debug.LogError("There is no resource category with id: " + categoryId);
            }
            return category;
        }
        
        public List<PCResourceUiCategoryAsset> GetCategoriesAssets()
        {
            return CategoryAssetSet.GetAssets();
        }
    }
}
