/*
 * Asset set of tile groups, with one group picked in the inspector and exposed as AllTerrainGroup.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCTilesDefinitionsGroupsAssetsSet", menuName = "PC/Assets/PCTilesDefinitionsGroupsAssetsSet")]
    public class PCTilesDefinitionsGroupsAssetsSet : VMAssetSet<PCTilesDefinitionsGroupAsset, PCDataTilesGroupsSheet, PCDataTilesGroupsTuple>
    {
        [field: SerializeField]
        public PCTilesDefinitionsGroupAsset AllTerrainGroup { get; private set; }
    }
}
