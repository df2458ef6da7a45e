/*
 * Asset set typed over resource UI category assets, the resource categories sheet and its data
 * rows, and creatable from the menu.
 */
using IXRANEX;
using UnityEngine;

namespace PC
{
    [CreateAssetMenu(fileName = "PCResourceUICategoryAssetSet", menuName = "PC/ResourceUICategoryAssetSet")]
    public class PCResourceUICategoryAssetSet : VMAssetSet<PCResourceUiCategoryAsset, ResourceCategories,
    ResourceCategoriesData>
    {

    }
}
