/*
 * Asset set typed over game event hub assets, the hubs sheet and its tuples, and creatable from
 * the menu.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    using PC.GameEvents;

    [CreateAssetMenu(fileName = "PCGameEventHubAssetSet", menuName = "PC/GameEvents/HubAssetSet")]
    public class PCGameEventHubAssetSet : VMAssetSet<PCGameEventHubAsset, PCDataHubsSheet, PCDataHubsTuple>
    {

    }
}
