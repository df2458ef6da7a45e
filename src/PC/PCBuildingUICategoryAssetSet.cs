/*
 * Asset set typed over building UI category assets, the building categories sheet and its tuples,
 * and creatable from the PC menu.
 */
using IXRANEX;
using UnityEngine;

namespace PC
{
    [CreateAssetMenu(fileName = "PCBuildingUICategoryAssetSet", menuName = "PC/BuildingUICategoryAssetSet ")]
    public class PCBuildingUICategoryAssetSet : VMAssetSet<PCBuildingUiCategoryAsset, PCDataBuildingCategoriesSheet, PCDataBuildingCategoriesTuple>
    {
    }
}
