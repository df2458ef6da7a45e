/*
 * Asset set linking building service assets to the building services data sheet, adding no
 * behaviour of its own.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCBuildingServiceAssetSet", menuName = "PC/BuildingServiceAssetSet")]
    public class PCBuildingServiceAssetSet : VMAssetSet<PCBuildingServiceAsset, PCDataBuildingServicesSheet, PCDataBuildingServicesTuple>
    {
    }
}
