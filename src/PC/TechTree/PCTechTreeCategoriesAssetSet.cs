/*
 * Binds tech tree category assets to their sheet and tuple types through the generic base, and
 * declares nothing itself.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using IXRANEX;

namespace PC.TechTree
{
    [CreateAssetMenu(fileName = "PCTechTreeCategoriesAssetSet", menuName = "PC/Assets/TechTree/CategoriesAssetSet")]
    public class PCTechTreeCategoriesAssetSet : VMAssetSet<PCTechTreeCategoryAsset, PCDataTechTreeCategoriesSheet, PCDataTechTreeCategoriesTuple>{
    }

}
