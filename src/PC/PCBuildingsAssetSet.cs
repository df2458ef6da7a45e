/*
 * Building asset set that pairs building assets with their data sheet rows, created from the
 * editor menu.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCBuildingsAssetSet", menuName = "PC/BuildingsAssetSet")]
    public class PCBuildingsAssetSet : VMAssetSet<PCBuildingAsset, PCDataBuildingsSheet, PCDataBuildingsTuple>
    {
    }
}
