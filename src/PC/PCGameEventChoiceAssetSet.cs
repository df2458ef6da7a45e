/*
 * Asset set typed over game event choice assets, the choices sheet and its tuples, and creatable
 * from the menu.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    using GameEvents;
    [CreateAssetMenu(fileName = "PCGameEventChoiceAssetSet", menuName = "PC/GameEvents/ChoiceAssetSet")]
    public class PCGameEventChoiceAssetSet : VMAssetSet<PCGameEventChoiceAsset, PCDataChoicesSheet, PCDataChoicesTuple>
    {

    }
}
