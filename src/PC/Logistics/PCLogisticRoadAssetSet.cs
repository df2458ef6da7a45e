/*
 * A Unity asset set that pairs road assets with the roads sheet and can be created from the
 * PC/LogisticRoadAssetSet menu.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Logistics
{
    [CreateAssetMenu(fileName = "PCLogisticRoadAssetSet", menuName = "PC/LogisticRoadAssetSet")]
    public class PCLogisticRoadAssetSet : VMAssetSet<PCLogisticRoadAsset, PCDataRoadsSheet, PCDataRoadsTuple>
    { }
}
