/*
 * Asset set of need definitions that also exposes the drinking and food needs as directly assigned
 * serialized references.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Citizens.Needs
{
    [CreateAssetMenu(fileName = "PCNeedsWorkplaceSheetAssetSet", menuName = "PC/Assets/NeedsWorkplaceSheetAssetSet")]
    public class PCCitizenNeedAssetSet : VMAssetSet<PCCitizenNeedAsset, PCDataNeedsWorkplaceSheetSheet, PCDataNeedsWorkplaceSheetTuple>
    {
        [field: SerializeField] public PCCitizenNeedAsset DrinkingNeed { get; private set; }
        [field: SerializeField] public PCCitizenNeedAsset FoodNeed { get; private set; }
    }
}
