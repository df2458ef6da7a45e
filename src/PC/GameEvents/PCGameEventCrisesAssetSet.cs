/*
 * Groups crisis assets into a set bound to the crises data sheet and its tuples, adding nothing to
 * the base set.
 */
using UnityEngine;
using IXRANEX;

namespace PC.GameEvents
{
    [CreateAssetMenu(fileName = "PCGameEventCrisesAssetSet", menuName = "PC/GameEvents/Crises/PCGameEventCrisesAssetSet")]
    public class PCGameEventCrisesAssetSet : VMAssetSet<PCGameEventCrisesAsset, PCDataGameEventCrisesSheet, PCDataGameEventCrisesTuple>
    {
    }
}
