/*
 * Editor-creatable collection of citizen activity assets that also exposes two entries, set in the
 * inspector, for the rest and hospital activities.
 */
using UnityEngine;

using IXRANEX;

using Zenject;

namespace PC.Citizens.Needs
{
    [CreateAssetMenu(fileName = nameof(PCCitizenActivityAssetSet),
        menuName = "PC/Assets/" + nameof(PCCitizenActivityAssetSet))]
    public class
        PCCitizenActivityAssetSet : VMAssetSet<PCCitizenActivityAsset, PCDataCitizenActivitiesSheet,
            PCDataCitizenActivitiesTuple>
    {
        [field: SerializeField] public PCCitizenActivityAsset RestActivityAsset { get; private set; }
        [field: SerializeField] public PCCitizenActivityAsset HospitalActivityAsset { get; private set; }
    }
}
