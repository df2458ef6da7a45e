/*
 * Editor-creatable asset set grouping actor assets built from the actors data sheet.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Actors
{
    [CreateAssetMenu(fileName = "PCActorsAssetSet", menuName = "PC/Actors/PCActorsAssetSet")]
    public class PCActorsAssetSet : VMAssetSet<PCActorsAsset, PCDataActorsSheet, PCDataActorsTuple>
    {
    }
}
