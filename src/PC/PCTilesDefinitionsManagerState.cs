/*
 * Builds and holds the runtime tile objects: one instance per tile definition asset keyed by data
 * ID, and one group instance per group asset keyed by ID. It also keeps a set of instances per
 * exact type, plus the roof-top and building-wall instances. Initialize fills all of these from
 * the manager's asset sets, and OnDestroy empties and drops them.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCTilesDefinitionsManagerState : VMSerializableScriptableObject
    {
        [SerializeField]
        private Dictionary<string, PCTileDefinitionInstance> _TilesDefinitionsInstancesByIDs = new Dictionary<string, PCTileDefinitionInstance>();
        
        [SerializeField]
        private Dictionary<string, PCTilesDefinitionsGroupInstance> _TilesDefinitionsGroupsInstancesByIDs = new Dictionary<string, PCTilesDefinitionsGroupInstance>();

        [SerializeField]
        private Dictionary<PCDataTilesTuple.EType, HashSet<PCTileDefinitionInstance>> _TilesDefinitionsByType = new Dictionary<PCDataTilesTuple.EType, HashSet<PCTileDefinitionInstance>>();

        public IReadOnlyDictionary<string,PCTileDefinitionInstance> TilesDefinitionsInstancesByIDs => _TilesDefinitionsInstancesByIDs;

        public IReadOnlyDictionary<string,PCTilesDefinitionsGroupInstance> TilesDefinitionsGroupsInstancesByIDs => _TilesDefinitionsGroupsInstancesByIDs;
        public IReadOnlyDictionary<PCDataTilesTuple.EType, HashSet<PCTileDefinitionInstance>> TilesDefinitionsByType => _TilesDefinitionsByType;
        
        [field: SerializeField]
        public PCTileDefinitionInstance RoofTopTileDefinition { get; private set; }

        [field: SerializeField]
        public PCTileDefinitionInstance BuildingWallTileDefinition { get; private set; }
        
        public void Initialize( PCTilesDefinitionsManager tilesDefinitionsManager)
        {
            SetParent(tilesDefinitionsManager, "Data");

            // Groups are created first because the tile loop below looks up each tile's groups by
            // ID in this map.
            foreach (PCTilesDefinitionsGroupAsset tilesDefinitionsGroup in tilesDefinitionsManager.TilesDefinitionsGroupsAssetsSet.GetAssets())
            {
                PCTilesDefinitionsGroupInstance tilesDefinitionsInstance = GenericFactory.Create<PCTilesDefinitionsGroupInstance>(this);
                tilesDefinitionsInstance.Initialize(tilesDefinitionsGroup);
                // Add throws on a repeated ID, so calling Initialize twice on the same state fails
                // here.
                _TilesDefinitionsGroupsInstancesByIDs.Add(tilesDefinitionsGroup.Data.ID, tilesDefinitionsInstance);
            }

            foreach (PCTileDefinitionAsset tileDefinition in tilesDefinitionsManager.TilesDefinitionsAssetsSet.GetAssets())
            {
                PCTileDefinitionInstance definitionInstances = GenericFactory.Create<PCTileDefinitionInstance>(this);
                definitionInstances.Initialize(tileDefinition);
                // The same rule holds for tile IDs: a duplicate ID throws.
                _TilesDefinitionsInstancesByIDs.Add(tileDefinition.Data.ID, definitionInstances);

                if (!_TilesDefinitionsByType.TryGetValue(tileDefinition.Data.Type, out var definitionsByType))
                {
                    definitionsByType = new HashSet<PCTileDefinitionInstance>();
                    _TilesDefinitionsByType.Add(tileDefinition.Data.Type, definitionsByType);
                }

                definitionsByType.Add(definitionInstances);

                // A group ID that no group asset has throws KeyNotFoundException; a repeated group
                // entry is ignored by RegisterTileDefinition.
                foreach (string tileDefinitionGroupID in tileDefinition.Data.Group)
                    _TilesDefinitionsGroupsInstancesByIDs[tileDefinitionGroupID].RegisterTileDefinition(definitionInstances);
            }

            // Both picked assets must belong to the tile asset set, since they are resolved by
            // data ID through the map built above.
            RoofTopTileDefinition = TilesDefinitionsInstancesByIDs[tilesDefinitionsManager.TilesDefinitionsAssetsSet.RoofTopTileDefinition.Data.ID];
            BuildingWallTileDefinition = TilesDefinitionsInstancesByIDs[tilesDefinitionsManager.TilesDefinitionsAssetsSet.BuildingWallTileDefinition.Data.ID];
        }

        /// <summary>
        /// After this the read-only accessors return null.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            
            _TilesDefinitionsInstancesByIDs?.Clear();
            _TilesDefinitionsInstancesByIDs = null;
            
            _TilesDefinitionsGroupsInstancesByIDs?.Clear();
            _TilesDefinitionsGroupsInstancesByIDs = null;
            
            _TilesDefinitionsByType?.Clear();
            _TilesDefinitionsByType = null;

            RoofTopTileDefinition = null;
            BuildingWallTileDefinition = null;
        }
    }
}
