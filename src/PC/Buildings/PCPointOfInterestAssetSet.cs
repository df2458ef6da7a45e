/*
 * Editor-creatable set of point of interest assets, bound to the sheet and tuple types for points
 * of interest.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Buildings
{
    [CreateAssetMenu(fileName = "PCPointOfInterestAssetSet", menuName = 
        "PC/Buildings/PointsOfInterest/" + nameof(PCPointOfInterestAssetSet))]
    public class PCPointOfInterestAssetSet : VMAssetSet<PCPointOfInterestAsset, PCDataPointOfInterestSheet,
        PCDataPointOfInterestTuple>
    {
        
    }
}
