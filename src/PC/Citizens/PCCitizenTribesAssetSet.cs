/*
 * Editor-creatable collection type of tribe assets, tied to the tribe data sheet and row types,
 * adding no members.
 */
using UnityEngine;

using IXRANEX;

using Zenject;

namespace PC.Citizens
{
    [CreateAssetMenu(fileName = nameof(PCCitizenTribesAssetSet),
        menuName = "PC/Assets/" + nameof(PCCitizenTribesAssetSet))]
    public class PCCitizenTribesAssetSet : VMAssetSet<PCCitizenTribeAsset, PCDataCitizenTribesSheet,
        PCDataCitizenTribesTuple>
    {
    }
}
