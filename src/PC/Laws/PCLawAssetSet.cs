/*
 * Collects the law assets built from the laws sheet and exposes four specific laws, which the
 * manager and its state look up by data ID.
 */
using UnityEngine;

namespace PC.Laws
{
    [CreateAssetMenu(fileName = "_PCLawAssetSet", menuName = "PC/Laws/LawAssetSet")]
    public class PCLawAssetSet : IXRANEX.VMAssetSet<PCLawAsset, PCDataLawsSheet, PCDataLawsTuple>
    {
        [field: SerializeField] public PCLawAsset DistrictAdministration { get; private set; }
        [field: SerializeField] public PCLawAsset DistrictAutonomy { get; private set; }
        [field: SerializeField] public PCLawAsset ExtendedShift { get; private set; }
        [field: SerializeField] public PCLawAsset LawOfCommunity { get; private set; }
    }
}
