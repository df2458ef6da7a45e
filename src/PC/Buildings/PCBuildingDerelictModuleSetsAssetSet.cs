/*
 * Editor-creatable collection of module set assets built from rows of the module sets sheet.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Buildings
{
    [CreateAssetMenu(fileName = "PCBuildingDerelictModuleSetsAssetSet", menuName = "PC/Assets/PCBuildingDerelictModuleSetsAssetSet")]
    public class PCBuildingDerelictModuleSetsAssetSet : VMAssetSet<PCBuildingDerelictModuleSetAsset, PCDataModuleSetsSheet, PCDataModuleSetsTuple>
    {
    }
}
