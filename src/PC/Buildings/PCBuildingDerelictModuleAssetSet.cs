/*
 * Asset collection, creatable from the editor menu, holding derelict module assets built from rows
 * of the derelict modules sheet.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Buildings
{
    [CreateAssetMenu(fileName = "PCBuildingDerelictModuleAssetSet", menuName = "PC/Assets/PCBuildingDerelictModuleAssetSet")]
    public class PCBuildingDerelictModuleAssetSet : VMAssetSet<PCBuildingDerelictModuleAsset, PCDataDerelictModulesSheet, PCDataDerelictModulesTuple>
    {
    }
}
