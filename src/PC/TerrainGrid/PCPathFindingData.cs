/*
 * Carries one path request and its result, and keeps a tile list in step with the node list so
 * callers can work with terrain tiles directly. Instances are reused through a pool, so
 * OnReturnToPool resets every field this class adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Logistics;
using UnityEngine;
using VM.Pathfinding;

namespace PC.TerrainGrid
{
    [Serializable]
    public class PCPathFindingData : PCAbstractPathFindingData<PCAStarNode, PCPathFindingData>
    {
        [field: SerializeField] public List<PCTerrainGridTile> PathGridTiles { get; private set; } = new List<PCTerrainGridTile>();
        
        public PCLogisticRoad BuildingRoad;
        public PCStructureInstance StartStructureInstance;
        public PCStructureInstance EndStructureInstance;

        /// <summary>
        /// Setting a different node list rebuilds PathGridTiles as a fresh list of their tiles, and
        /// null clears it. Assigning the same list again leaves the tiles untouched.
        /// </summary>
        public override List<PCAStarNode> AStarNodes
        {
            get
            {
                return base.AStarNodes;
            }
            set
            {
                if (base.AStarNodes != value)
                {
                    if (value == null)
                    {
                        PathGridTiles.Clear();
                    }
                    else
                    {
                        PathGridTiles = value.Select(node => node.Tile).ToList();
                    }
                }
                base.AStarNodes = value;
            }
        }

        public override PCPathFindingData Initialize(Vector2Int start, Vector2Int end, Action<PCPathFindingData> onPathReady, PCDataTilesTuple.EType allowedTerrain, PCPathFindingDataModifiers modifiers, EPathCheckType checkType = EPathCheckType.MovingAgent, bool isHighPriority = true)
        {
            return base.Initialize(start, end, onPathReady, allowedTerrain, modifiers, checkType, isHighPriority);
        }

        public override void OnReturnToPool()
        {
            base.OnReturnToPool();
            // A fresh list replaces the old one instead of clearing it, so a tile list that a
            // caller still holds keeps its contents.
            PathGridTiles = new List<PCTerrainGridTile>();
            BuildingRoad = null;
            StartStructureInstance = null;
            EndStructureInstance = null;
        }
    }
}
