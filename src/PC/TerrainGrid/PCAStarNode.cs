/*
 * Represents one terrain grid tile as an A* node and decides, for each path request and search
 * thread, whether the tile can be entered, whether it is ignored as an obstacle, and what a step
 * onto it costs. IsAvailable branches on the request's PathCheckType: cluster-wall and road/pipe
 * checks use their own availability tests, while other checks combine terrain flags, the tile's
 * occupant and weight modifiers. The cached WorldObject and IsWorldObject are only current after
 * SetWorldObject; IsAvailable and both availability tests refresh them, but CheckForIgnore does
 * not. Neighbours are linked once, lazily, from the node grid held by PCPathFinding.
 */
using PC.Logistics;
using UnityEngine;
using VM.Pathfinding;

namespace PC.TerrainGrid
{
    [IXRANEX.JsonIgnoreSerialization]
    public class PCAStarNode : VMAStarNode<PCAStarNode, PCPathFindingData>
    {
        /// <summary>
        /// Node grid indexed [x][y] by a tile's FixedIndex and owned by the PCPathFinding
        /// singleton; SetNeighbors reads it, so PCPathFinding.Initialize must have run first.
        /// </summary>
        private static PCAStarNode[][] AStarTiles => PCPathFinding.Instance.GetAStarTilesArray();

        /// <summary>
        /// Shared by all nodes; -1 marks the value as not yet loaded, and the first constructor
        /// call replaces both weights from the grid defaults.
        /// </summary>
        private static float DefaultWeight = -1f;
        private static float AdditionalWeightForBuilding = -1f;
        /// <summary>
        /// Cost multiplier for diagonal steps, roughly the square root of two, against 1 for
        /// orthogonal steps.
        /// </summary>
        private const float Sqrt = 1.4142f;

        public override Vector3 Position => Tile.CenterPosition;
        [field: SerializeField] public PCTerrainGridTile Tile { get; private set; }

        /// <summary>
        /// Occupant found by the last SetWorldObject call: a structure, a resource, a platform
        /// structure, or null.
        /// </summary>
        [SerializeField] private object WorldObject;
        // Cache to avoid frequent type checks
        [SerializeField] private bool IsWorldObject;
        /// <summary>
        /// Set once SetNeighbors has filled the neighbour list, so later calls return at once.
        /// </summary>
        [SerializeField] private bool NeighborsInitialized;

        public object GetWorldObject() => WorldObject;
        public PCAStarNode(int threads, PCTerrainGridTile tile) : base(threads)
        {
            Tile = tile;
            // DefaultWeight is negative only until the first node is built, so the controller
            // defaults are read once for every node.
            if (DefaultWeight < 0f)
            {
                DefaultWeight = PCTerrainGridController.Instance.Defaults.LogisticPointPerBasicTile;
                AdditionalWeightForBuilding = PCTerrainGridController.Instance.Defaults.LogisticPointPerBuildingTile;
            }
        }

        /// <summary>
        /// After base cleanup the node drops its tile and occupant, so a disposed node keeps no
        /// grid objects.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Tile = null;
            WorldObject = null;
            IsWorldObject = false;
        }

        /// <summary>
        /// Picks the occupant by priority: a structure when the tile is flagged as one, else a
        /// resource, else a platform structure when flagged as platform. The first non-null result
        /// wins and sets IsWorldObject. For example, a tile with no structure but with both a
        /// resource and a platform reports the resource.
        /// </summary>
        public void SetWorldObject()
        {
            // Cleared first so an occupant from an earlier call cannot survive when nothing is
            // found now.
            WorldObject = null;
            PCTerrainGridTile.TileContentData tileContentData = Tile.Content;
            if (tileContentData.IsStructure)
            {
                WorldObject = tileContentData.GetStructure();
                if (WorldObject != null)
                {
                    IsWorldObject = true;
                    return;
                }
            }
            
            WorldObject = tileContentData.GetResource();
            // If it's not a building, check if it's a resource
            if (WorldObject != null)
            {
                IsWorldObject = true;
                return;
            }

            if (tileContentData.IsPlatform)
            {
                WorldObject = tileContentData.GetPlatformStructure();
                if (WorldObject != null)
                {
                    IsWorldObject = true;
                    return;
                }
            }
            
            // If it's neither, just leave it null
            IsWorldObject = false;
        }

        /// <summary>
        /// True when the cached occupant blocks like a building: structure types Building,
        /// BuildingBuildCommand, RoadBuildCommand or DeconstructionCommand, and any occupant that
        /// is not a PCStructureInstance. Other structure types such as Road, and empty tiles, give
        /// false. outStructure is set only for a PCStructureInstance. The cache is read as it
        /// stands, not refreshed.
        /// </summary>
        private bool IsBuildingButNotRoad(out PCStructureInstance outStructure)
        {
            outStructure = null;
            if (IsWorldObject)
            {
                PCStructureInstance buildingData = WorldObject as PCStructureInstance;
                if (buildingData != null)
                {
                    outStructure = buildingData;
                    switch (buildingData.StructureType)
                    {
                        case EStructureType.Building:
                        case EStructureType.BuildingBuildCommand:
                        case EStructureType.RoadBuildCommand:
                        case EStructureType.DeconstructionCommand:
                            return true;
                        default:
                            return false;
                    }
                }
                //Is a resource, let it through anyway
                return true;
                
            }
            
            return false;
        }

        /// <summary>
        /// Relies on the occupant cached by an earlier SetWorldObject call for this tile.
        /// </summary>
        public override void CheckForIgnore(PCAStarNode start, PCAStarNode goal, int thread,
            PCPathFindingData outputData)
        {
            SetIgnore(IsBuildingButNotRoad(out PCStructureInstance outStructure), start, goal, thread, outputData);
        }

        /// <summary>
        /// A blocking tile is ignored only if it has the same occupant as the start node and is
        /// listed in StartTilesAllowedToIgnore, or else the same occupant as the goal and is listed
        /// in EndTilesAllowedToIgnore. When start and goal share an occupant, only the start list
        /// is consulted. The flag is stored per thread so parallel searches keep separate results.
        /// </summary>
        private bool SetIgnore(bool isBuilding, PCAStarNode start, PCAStarNode goal, int thread,
            PCPathFindingData outputData)
        {
            bool ignore = false;
            if (isBuilding)
            {
                if (WorldObject == start.WorldObject) //If to ignore start
                {
                    ignore = outputData.StartTilesAllowedToIgnore != null &&
                             outputData.StartTilesAllowedToIgnore.Contains(Tile);
                }
                else if (WorldObject == goal.WorldObject) //If to ignore end
                {
                    ignore = outputData.EndTilesAllowedToIgnore != null &&
                             outputData.EndTilesAllowedToIgnore.Contains(Tile);
                }
            }

            ToIgnore[thread] = ignore;
            return ignore;
        }

        /// <summary>
        /// Decides whether the tile can seed a cluster wall group. A structure tile whose X and Y
        /// are both below the structure's TopRightTile indices is rejected. Otherwise the tile
        /// qualifies if it, or any neighbour with X and Y no smaller than its own, has region
        /// availability or a region connector. For example, at (5,5) the neighbours (6,5), (5,6)
        /// and (6,6) count, but (4,5) does not.
        /// </summary>
        public bool IsAvailableForClusterWall()
        {
            SetWorldObject();
            // If this tile is a part of a structure but is not the top left structure it shouldn't produce a new group
            if (WorldObject is PCStructureInstance structure &&
                Tile.GlobalIndex_X < structure.TopRightTile.GlobalIndex_X &&
                Tile.GlobalIndex_Y < structure.TopRightTile.GlobalIndex_Y)
            {
                return false;
            }
            
            if (Tile.HasRegionAvailabilityOrRegionConnector())
            {
                return true;
            }

            // The lock stops two threads from filling this node's neighbour list at the same time.
            lock (this)
            {
                SetNeighbors();
            }
            for (int i = 0; i < NeighborsCount; i++)
            {
                PCAStarNode neighbor = Neighbors[i];
                if (neighbor.Tile.GlobalIndex_X >= Tile.GlobalIndex_X &&
                    neighbor.Tile.GlobalIndex_Y >= Tile.GlobalIndex_Y &&
                    neighbor.Tile.HasRegionAvailabilityOrRegionConnector())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tiles holding the path's own start or end structure, or any structure whose buildable
        /// archetype is a road, always pass. Every other tile is asked whether the road could be
        /// placed on it. Pipe checks pass no tile group; other checks pass the road's
        /// TileGroupForFindPath, so BuildingRoad must be set for them.
        /// </summary>
        public bool IsAvailableForRoad(PCPathFindingData outputData)
        {
            SetWorldObject();
            PCTerrainGridTile.TileContentData tileContentData = Tile.Content;
            PCLogisticRoad buildingRoad = outputData.BuildingRoad;
            if (tileContentData.IsStructureOrPlatform && IsWorldObject)
            {
                PCStructureInstance structureInstance = WorldObject as PCStructureInstance;
                if (structureInstance != null)
                {
                    if (structureInstance == outputData.StartStructureInstance ||
                        structureInstance == outputData.EndStructureInstance)
                    {
                        return true;
                    }
                    if (structureInstance.GetBuildableArchetype() is PCLogisticRoad)
                    {
                        return true;
                    }
                }
            }
            PCTilesDefinitionsGroupInstance tilesDefinitionsGroupInstance = null;
            if (outputData.PathCheckType != EPathCheckType.PipeBuildability)
            {
                tilesDefinitionsGroupInstance = buildingRoad.TileGroupForFindPath;
            }
            
            return Tile.IsAvailableForNewContent(buildingRoad, false, false, false, false, false, false,false, tilesDefinitionsGroupInstance);
        }

        /// <summary>
        /// Returns whether the tile may be entered, and sets Weight as the step cost for this
        /// request.
        /// </summary>
        public override bool IsAvailable(PCAStarNode start, PCAStarNode goal, int thread, PCPathFindingData outputData)
        {
            // For cluster walls, available tiles cost 1, while unavailable ones are ignored, given
            // weight 0 and reported as blocked.
            if (outputData.PathCheckType == EPathCheckType.ClusterWallBuildability)
            {
                Weight = 1f;
                bool isAvailableForClusterWall = IsAvailableForClusterWall();
                ToIgnore[thread] = !isAvailableForClusterWall;
                if (!isAvailableForClusterWall)
                {
                    Weight = 0f;
                }
                return isAvailableForClusterWall;
            }
            else if (outputData.PathCheckType == EPathCheckType.RoadBuildability ||
                     outputData.PathCheckType == EPathCheckType.PipeBuildability)
            {
                // Road and pipe checks never block: every tile returns true and is not ignored.
                // Tiles unavailable for the road get a penalty of DefaultWeight times 2 on deep
                // water or times 5 elsewhere. With a DefaultWeight of 1 that is 2 or 5 against 1
                // for a free tile, so the search prefers buildable tiles but still finds a route.
                Weight = 1f;
                bool isAvailableForRoad = IsAvailableForRoad(outputData);
                ToIgnore[thread] = false;
                if (!isAvailableForRoad)
                {
                    Weight = DefaultWeight * (Tile.IsDeepWater() ? 2 : 5);
                }
                return true;
            }
            
            // Other check types, such as moving agents, refresh the occupant before classifying
            // it.
            SetWorldObject();
            bool isBuilding = IsBuildingButNotRoad(out PCStructureInstance outStructure);

            // An ignored start or goal tile is passable at zero cost, whatever its terrain.
            if (SetIgnore(isBuilding, start, goal, thread, outputData))
            {
                Weight = 0f;
                return true;
            }

            PCTerrainGridTile tile = Tile;
            PCTileDefinitionAsset tileDefinitionAsset = tile.DefinitionAsset;
            PCDataTilesTuple data = tileDefinitionAsset.Data;
            PCDataTilesTuple.EType terrain = data.Type;
        
            PCDataTilesTuple.EType allowedTerrain = outputData.AllowedTerrain;
            // A platform makes deep water allowed for this tile only; the flag is added to a local
            // copy.
            if (tile.Content.IsPlatform)
            {
                allowedTerrain |= PCDataTilesTuple.EType.DeepWater;
            }
            // A tile passes when all of its terrain flags are in the allowed set; isDeepWater
            // means the request allows deep water, not that this tile is deep water.
            bool isAvailableTile = (allowedTerrain & terrain) == terrain;
            bool isDeepWater = (allowedTerrain & PCDataTilesTuple.EType.DeepWater) == PCDataTilesTuple.EType.DeepWater;
            if (!isAvailableTile && isDeepWater)
            {
                //We don't allow the pathfind to go deep water without a structure on it, we should have an asset for platform as an allowed terrain on the logistic alert
                return false;
            }

            // Base cost is DefaultWeight scaled by the request's global modifier; terrain
            // multipliers and the building surcharge are applied below.
            Weight = DefaultWeight;
            
            PCPathFindingDataModifiers modifiers = outputData.Modifiers;
            Weight *= modifiers.GlobalModifier;
            
            // Identify if the tile has a building (which is not a road) on it, we use a tile with a building as less appealing for path finding,
            // as a way to prioritize roads, that can be removed and built easily in case they cover an occupable tile.
            bool tileHasBuilding = false;
            if (IsWorldObject && outStructure != null)
            {
                // Structure and building instances are locked while they are read, since searches
                // on several threads may inspect the same occupant.
                lock (outStructure)
                {
                    PCBuildingInstance buildingInstance = outStructure.BuildingInstance;
                    if (buildingInstance != null)
                    {
                        lock (buildingInstance)
                        {
                            PCBuilding building = buildingInstance.Building;
                            if (building != null)
                            {
                                if (building.Asset != null)
                                {
                                    // A wall blocks the path outright.
                                    if (building.Asset.Data.IsWall)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }

                    if (isBuilding)
                    {
                        // A blocking structure adds the building surcharge unless it is the tile's
                        // own platform.
                        if (!Tile.TryGetPlatformStructure(out PCStructureInstance platform) || outStructure != platform)
                        {
                            tileHasBuilding = true;
                        }
                    }
                    // Whenever ordinary ground is allowed, a road is taken at road cost and skips
                    // the terrain test below: DefaultWeight times the global modifier, the road's
                    // LogisticValue and RoadModifier.
                    if (outStructure.StructureType == EStructureType.Road)
                    {
                        if ((allowedTerrain & PCDataTilesTuple.EType.AvailableGround) ==
                            PCDataTilesTuple.EType.AvailableGround)
                        {
                            if (outStructure.GetStructureContent() is PCLogisticRoadInstance roadInstance)
                            {
                                Weight *= roadInstance.LogisticRoad.Asset.Data.LogisticValue *
                                          modifiers.RoadModifier;    
                            }
                            return true; //If it's a road, we allow it without caring if it's over deep water or anything like that
                        }

                        if (tileHasBuilding)
                        {
                            Weight += AdditionalWeightForBuilding;
                        }
                    }
                }
            }

            // A terrain-allowed tile must also be on an available region unless deep water is
            // allowed. With DefaultWeight d, global modifier g, terrain LogisticValue v, thread
            // modifier m and building surcharge b, the final weight is d*g*v*m + b.
            if (isAvailableTile &&
                (isDeepWater || tile.IsOnAvailableRegion(true)))
            {
                Weight *= data.LogisticValue;
                if (tileDefinitionAsset.ModifierForPathfindingPerThread != null &&
                    tileDefinitionAsset.ModifierForPathfindingPerThread.Length > 0)
                {
                    // The per-thread modifier array is indexed by thread, so thread must be below
                    // its length.
                    lock (tileDefinitionAsset.ModifierForPathfindingPerThread)
                    {
                        Weight *= tileDefinitionAsset.ModifierForPathfindingPerThread[thread];
                    }    
                }
            }
            else
            {
                return false;
            }

            // The surcharge is added after every multiplier, so terrain and modifiers do not scale
            // it.
            if (tileHasBuilding)
            {
                Weight += AdditionalWeightForBuilding;
            }
            
            return true;
        }

        
        /// <summary>
        /// Links the tile once to up to eight grid neighbours, with multiplier 1 for orthogonal
        /// steps and Sqrt for diagonal ones. The Y bound comes from AStarTiles[0].Length, which
        /// fits because every column is built with the same length. A corner tile gets 3
        /// neighbours, an edge tile 5 and an inner tile 8.
        /// </summary>
        public override void SetNeighbors()
        {
            if (NeighborsInitialized)
            {
                return;
            }
            // Set before any neighbour is added, so a repeated call cannot append the same
            // neighbours twice.
            NeighborsInitialized = true;
            
            int x = Tile.FixedIndex_X;
            int y = Tile.FixedIndex_Y;
            int left = x - 1;
            int right = x + 1;
            int up = y - 1;
            int down = y + 1;

            bool hasUp = up >= 0;
            bool hasDown = down < AStarTiles[0].Length;

            if (left >= 0)
            {
                AddNeighbour(left, Tile.FixedIndex_Y, 1f);
                if (hasUp)
                {
                    AddNeighbour(left, up, PCAStarNode.Sqrt);
                }

                if (hasDown)
                {
                    AddNeighbour(left, down, PCAStarNode.Sqrt);
                }
            }

            if (hasUp)
            {
                AddNeighbour(Tile.FixedIndex_X, up, 1f);
            }

            if (hasDown)
            {
                AddNeighbour(Tile.FixedIndex_X, down, 1f);
            }

            if (right < AStarTiles.Length)
            {
                AddNeighbour(right, Tile.FixedIndex_Y, 1f);

                if (hasUp)
                {
                    AddNeighbour(right, up, PCAStarNode.Sqrt);
                }

                if (hasDown)
                {
                    AddNeighbour(right, down, PCAStarNode.Sqrt);
                }
            }
        }

        /// <summary>
        /// Writes at the current count and then increments it, so Neighbors must have room for
        /// every neighbour added.
        /// </summary>
        private void AddNeighbour(int x, int y, float weightMultiplier)
        {
            Neighbors[NeighborsCount] = AStarTiles[x][y];
            NeighborsWeightMultipliers[NeighborsCount] = weightMultiplier;
            IncrementNeighbors();
        }
    }
}
