/*
 * Asset type holding one point of interest data tuple, created from the editor menu.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Buildings
{
    [CreateAssetMenu(fileName = "PCPointOfInterest", menuName = "PC/Buildings/PointsOfInterest/" + nameof(PCPointOfInterestAsset))]
    public class PCPointOfInterestAsset : VMAsset<PCDataPointOfInterestTuple>
    {
        
    }
}
