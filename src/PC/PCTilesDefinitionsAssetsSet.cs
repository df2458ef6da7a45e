/*
 * Asset set of tile definitions loaded from a data sheet, with default ground, roof top and
 * building wall definitions picked in the inspector; the manager state resolves the last two by
 * data ID.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCTilesDefinitionsAssetsSet", menuName = "PC/Assets/PCTilesDefinitionsAssetsSet")]
    public class PCTilesDefinitionsAssetsSet : VMAssetSet<PCTileDefinitionAsset, PCDataTilesSheet, PCDataTilesTuple>
    {
        [field: SerializeField]
        public PCTileDefinitionAsset DefaultGround { get; private set; }
        
        [field: SerializeField]
        public PCTileDefinitionAsset RoofTopTileDefinition { get; private set; }
        
        [field: SerializeField]
        public PCTileDefinitionAsset BuildingWallTileDefinition { get; private set; }
    }
}
