/*
 * Builds a dividing wall across the terrain grid from an ordered list of tiles the user picks.
 * RecalculateTilesForWallGroups pathfinds between each pair of consecutive points, caching one
 * path per segment, and flattens the result into FullPathTiles. It then turns each step between
 * path tiles into wall edges, filling TilesForWallGroups and WallBetweenTwoTilesList and setting
 * the CanAddProposedEndTile and ShouldBeFinishedBecauseEndOfRegion flags. A final check asks
 * ClusterManager whether the new walls would leave a cluster without deep water or a platform, and
 * marks that cluster's tiles as invalid. ApplyWallSegments later turns WallBetweenTwoTilesList
 * into wall objects, so a recalculation must come first, and Dispose removes them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using IXRANEX;
using VM.Pathfinding;
using Zenject;
using PC.TerrainGrid;
using Sirenix.Serialization;
using Sirenix.Utilities;
using VMPCClusterWall = PC.PCClusterWall;

namespace PC
{
    /// <summary>
    /// One divider's points, derived wall edges and created wall objects; the derived lists are
    /// rebuilt on every recalculation, while DividingTiles and the path cache persist between
    /// calls.
    /// </summary>
    public class PCClustersDivider : VMSerializableScriptableObject, IDisposable
    {
        [Inject] private PCClusterManager ClusterManager;
        /// <summary>
        /// Resolved through .Value only when a recalculation or an end-of-wall check actually needs
        /// the grid controller.
        /// </summary>
        [Inject] private LazyInject<PCTerrainGridController> TerrainGridController;
        [Inject] private PCTerrainGridManager TerrainGridManager;
        [Inject] private PCPathFinding PathFinding;

        public const bool CheckCanGoThroughAnotherWalls = true;
        
        #region Events
        [field: SerializeField] public event Action<PCClustersDivider> EventClustersDividerSelected;
        [field: SerializeField] public event Action<PCClustersDivider> EventClustersDividerDeselected;
        [field: SerializeField] public event Action<PCClustersDivider> EventClustersDividerDisposed;
        [field: SerializeField] public event Action<PCClustersDivider> EventClustersDividerCreated;
        [field: SerializeField] public event Action<PCClustersDivider> EventClustersDividerChanged;
        [field: SerializeField] public event Action<PCClustersDivider> EventInvalidClustersTilesChanged;
        #endregion
        #region Properties
        
        /// <summary>
        /// Ordered user points with no duplicates, because TryAddDividingPoint rejects repeats;
        /// points k and k+1 form the segment whose path sits at CalculatedPathsCache[k].
        /// </summary>
        [field: SerializeField] public List<PCTerrainGridTile> DividingTiles { get; private set; } = new();
        /// <summary>
        /// Wall objects made by ApplyWallSegments through ClusterManager; this divider keeps them
        /// so Dispose can dispose them.
        /// </summary>
        [field: SerializeField] public List<PCClusterWall> WallSegments { get; private set; } = new();
        /// <summary>
        /// One edge per step between consecutive path tiles, in path order; an edge that matches an
        /// existing wall reuses that wall's OppositeTiles.
        /// </summary>
        [JsonIgnore] public List<WallBetweenTwoTilesStruct> TilesForWallGroups = new();
        /// <summary>
        /// Side edges derived from each step, kept free of duplicates by
        /// TryAddWallBetweenTwoTilesList; these are the edges ApplyWallSegments builds and the
        /// deep-water check treats as proposed walls.
        /// </summary>
        [JsonIgnore] public List<WallBetweenTwoTilesStruct> WallBetweenTwoTilesList = new();
        
        /// <summary>
        /// Entry k holds the path for segment k, and a null or empty entry is recomputed on the
        /// next recalculation; the proposed end tile's path is also stored here, in the slot after
        /// the committed segments.
        /// </summary>
        [JsonIgnore] public List<List<PCAStarNode>> CalculatedPathsCache = new();
        /// <summary>
        /// Tiles from the first dividing point through every found path to the last point reached,
        /// rebuilt by each recalculation.
        /// </summary>
        [JsonIgnore] public List<PCTerrainGridTile> FullPathTiles = new();
        /// <summary>
        /// Result flag: ResetState sets it to true, and any rejection rule in the recalculation or
        /// the deep-water check clears it.
        /// </summary>
        [JsonIgnore] public bool CanAddProposedEndTile = true;
            
        /// <summary>
        /// Tiles of a cluster the proposed wall would cut off from deep water or a platform;
        /// EventInvalidClustersTilesChanged fires whenever it gains or loses tiles.
        /// </summary>
        [field: SerializeField][field: JsonIgnore]public InvalidClusterData InvalidCluster {get; private set;}
        public bool IsInvalidCluster => InvalidCluster != null && !InvalidCluster.Tiles.IsNullOrEmpty();
        /// <summary>
        /// Set when the wall's last edge meets an existing wall end or a region boundary, or when
        /// the path is back at the first tile next to a platform; only then does the deep-water
        /// check run.
        /// </summary>
        public bool ShouldBeFinishedBecauseEndOfRegion;
        #endregion
        #region  Initialization
		public void Initialize()
        {
            
        }
		#endregion
		#region  State Management
        /// <summary>
        /// Only stores the point; callers must run RecalculateTilesForWallGroups afterwards for the
        /// walls and flags to reflect it, and the path cache is left as it is.
        /// </summary>
        public bool TryAddDividingPoint(PCTerrainGridTile point)
        {
            if (DividingTiles.Contains(point))
            {
                Debug.LogWarning($"AddDividingPoint - point [{point}] exist already!");
                return false;
            }
            DividingTiles.Add(point);
            return true;
        }

        /// <summary>
        /// Drops the newest point together with the newest cache entry; returns false when there
        /// are no points.
        /// </summary>
        public bool RemoveLastDividingPoint()
        {
            if (DividingTiles.Count <= 0)
            {
                return false;
            }
            DividingTiles.RemoveAt(DividingTiles.Count - 1);
            if (CalculatedPathsCache.Count > 0)
            {
                CalculatedPathsCache.RemoveAt(CalculatedPathsCache.Count - 1);
            }
            OnPointRemoved();
            return true;
        }

        private void OnPointRemoved()
        {
	        
        }

        /// <summary>
        /// Besides answering, it clears the derived wall lists and flags when there are no points,
        /// so stale edges from earlier points do not survive.
        /// </summary>
        public bool CanRecalculateTilesForWallGroups()
        {
            if (DividingTiles.Count <= 0)
            {
                ResetState();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets everything, including cached paths and any shown invalid tiles, and raises the
        /// invalid-tiles event if some were set.
        /// </summary>
        public void Clear()
        {
            DividingTiles.Clear();
            CalculatedPathsCache.Clear();
            ClearInvalidClusterTiles();
            ResetState();
        }
       #endregion
        
       #region private Methods
       /// <summary>
       /// Clears only results derived by a recalculation; DividingTiles, CalculatedPathsCache,
       /// FullPathTiles and InvalidCluster are untouched.
       /// </summary>
       private void ResetState()
       {
	       TilesForWallGroups.Clear();
	       WallBetweenTwoTilesList.Clear();
	       CanAddProposedEndTile = true;
	       ShouldBeFinishedBecauseEndOfRegion = false;
       }
       
        /// <summary>
        /// Two phases: first walk the dividing points, plus an optional proposed end tile, building
        /// FullPathTiles from cached or fresh paths; then convert consecutive path tiles into wall
        /// edges and run the end-of-region and deep-water checks.
        /// </summary>
        public void RecalculateTilesForWallGroups(PCTerrainGridTile proposedEndTile = null, PCTerrainGridTile proposedClusterEdgeTile = null)
        {
            ResetState();
            
            PCTerrainGridController controller = TerrainGridController.Value;
 
            bool anyPoints = DividingTiles.Count > 0;
            if (!anyPoints)
            {
                Debug.LogError($"RecalculateWall - Not enough points!");
                return;
            }

            // Works on a copy, so appending the proposed tile never changes the committed
            // DividingTiles.
            List<PCTerrainGridTile> currentDividingTiles = DividingTiles.ToList();

            PCTerrainGridTile firstTile = currentDividingTiles[0];
            
            bool hasProposedEndTile = false;
            if (proposedEndTile != null)
            {
                // Closing back onto the first tile with two or fewer points is refused before any
                // walls are built; for example, points A, B and proposed A would only go out and
                // back.
                if (DividingTiles.Count <= 2 && proposedEndTile == firstTile)
                {
                    CanAddProposedEndTile = false;
                    ClearInvalidClusterTiles();
                    return;
                }
                hasProposedEndTile = true;
                currentDividingTiles.Add(proposedEndTile);
            }

            int dividedPointsCount = currentDividingTiles.Count;
            PCTerrainGridTile prevPoint = firstTile;
            FullPathTiles.Clear();
            FullPathTiles.Add(prevPoint);

            List<PCAStarNode> path;
            int prevTilesCount = 0;
            int cacheIndex = 0;
     
            //Recalculate paths between divided points
            for (int i = 1; i < dividedPointsCount; i++)
            {
                PCTerrainGridTile currentTile = currentDividingTiles[i];
                bool isLastTile = i == dividedPointsCount - 1;

                path = null;
                // Segment i-1 joins point i-1 to point i; with three points and a proposed tile
                // the loop covers cache slots 0, 1 and 2, and slot 2 holds the proposed segment.
                cacheIndex = i-1;

                if (cacheIndex < CalculatedPathsCache.Count)
                {
                    path = CalculatedPathsCache[cacheIndex];
                }
                else
                {
                    // Adds a null placeholder so the slot exists for the assignment after
                    // pathfinding.
                    CalculatedPathsCache.Add(null);
                }

                // The proposed segment is always searched again because the proposed tile changes
                // between calls; committed segments reuse their cached path unless it is null or
                // empty.
                if (path.IsNullOrEmpty() || (hasProposedEndTile && isLastTile))
                {
                    PCTerrainGridTile pathStart = prevPoint;
                    PCTerrainGridTile pathEnd = currentTile;

                    // Captures pathStart and pathEnd as variables, so moving pathStart in the
                    // detour loop changes the next search; only the node list is kept, and the
                    // path data object is destroyed at once.
                    void RecalculatePath()
                    {
                        path = PathFinding.FindAPath(pathStart, pathEnd, PCDataTilesTuple.EType.ShallowWater | PCDataTilesTuple.EType.AvailableGround, EPathCheckType.Thin, out PCPathFindingData pathData);
                        VMScriptableObject.DestroyImmediate(pathData);
                    }

                    // True when the path passes through an already collected tile other than the
                    // previous point and its own end, that is, when the new segment would cross
                    // the wall drawn so far.
                    bool AnyFullPathTilesExceptProposedTile()
                    {
                        return path.Any(n => n.Tile != prevPoint && n.Tile != pathEnd && FullPathTiles.Contains(n.Tile));
                    }

                    // From the second segment on, no search runs when the end lies on an available
                    // region without a region connector and no tile in the start's 2x2 block
                    // shares its RegionAvailabilityID or has a connector; the null path then
                    // clears CanAddProposedEndTile and stops the walk.
                    if (i > 1 && ClusterManager.IsTileOnAvailableRegion(pathEnd) && pathEnd.HasRegionConnector() == false
                 && pathStart.GetNeighborTiles((0,0), (1,0), (0,1), (1,1)).All(t => t == null || (t.RegionAvailabilityID != pathEnd.RegionAvailabilityID && t.HasRegionConnector() == false)))
                    {
                        path = null;
                    }
                    else
                    {
                        RecalculatePath();

                        // A proposed last segment that crosses the existing wall gets a detour
                        // attempt that starts from a neighbor of the path's first node.
                        if (hasProposedEndTile && isLastTile && FullPathTiles.Count > 1 && !path.IsNullOrEmpty() && path.Count > 1)
                        {
                            // Keeps the first result so it can be restored if no detour avoids the
                            // crossing.
                            List<PCAStarNode> pathSnapshot = path;
                            int neighborIndex = 0;
                            PCAStarNode previousNode = path[0];

                            // Each pass picks the next neighbor of the original first node whose
                            // weight multiplier is about 1 and that is available for a cluster
                            // wall, then searches again from it; neighborIndex carries over, so
                            // each neighbor is tried at most once and the loop ends when neighbors
                            // run out or the crossing is gone.
                            while (!path.IsNullOrEmpty() && path.Count > 1 && AnyFullPathTilesExceptProposedTile())
                            {
                                bool neighborFound = false;
                                int neighborsCount = previousNode.NeighborsCount;
                                for (; neighborIndex < neighborsCount; neighborIndex++)
                                {
                                    PCAStarNode neighborNode = previousNode.Neighbors[neighborIndex];
                                    if (previousNode.NeighborsWeightMultipliers[neighborIndex].IsAlmostEqual(1f) 
                                        && neighborNode.IsAvailableForClusterWall())
                                    {
                                        pathStart = neighborNode.Tile;
                                        neighborFound = true;
                                        neighborIndex++;
                                        break;
                                    }
                                }

                                if (neighborFound == false)
                                {
                                    break;
                                }
                                RecalculatePath();
                            }

                            // A detour that found nothing or still crosses is discarded in favour
                            // of the original path.
                            if (path.IsNullOrEmpty() || AnyFullPathTilesExceptProposedTile())
                            {
                                path = pathSnapshot;
                            }

                            // When a detour is kept, the original first node's tile is recorded
                            // and becomes prevPoint, so the duplicate-first-tile check below
                            // compares against it.
                            if (path != pathSnapshot)
                            {
                                FullPathTiles.Add(previousNode.Tile);
                                prevPoint = previousNode.Tile;
                            }
                        }

                        if (path.IsNullOrEmpty())
                        {
                            Debug.LogWarning($"RecalculateWall - can't calculate path {pathStart} -> {pathEnd}!");
                        }
                    }

                    // Stores the result, null included; null or empty entries are searched again
                    // on the next call.
                    CalculatedPathsCache[cacheIndex] = path;

                    if (path.IsNullOrEmpty())
                    {
                        // A segment with no path makes the proposed end tile unusable.
                        CanAddProposedEndTile = false;
                    }
                }

                prevTilesCount = FullPathTiles.Count;
                if (!path.IsNullOrEmpty())
                {
                    List<PCTerrainGridTile> pathTiles = path.Select(node => node.Tile).ToList();

                    //Remove first node duplicate
                    if (pathTiles[0] == prevPoint)
                    {
                        // A path made only of the first dividing tile goes nowhere, so the
                        // proposed end is refused.
                        if (pathTiles.Count == 1 && prevPoint == DividingTiles[0])
                        {
                            CanAddProposedEndTile = false;
                        }
                        pathTiles.RemoveAt(0);
                    }

                    // For the proposed segment, meeting any collected tile other than the first
                    // one means the wall crosses itself; returning to the first tile is allowed so
                    // the wall can close.
                    if (hasProposedEndTile && isLastTile && CanAddProposedEndTile)
                    {
                        foreach (PCTerrainGridTile tile in pathTiles)
                        {
                            if (tile != firstTile && FullPathTiles.Contains(tile))
                            {
                                CanAddProposedEndTile = false;
                                break;
                            }
                        }
                    }
                    FullPathTiles.AddRange(pathTiles);
                }

                // The point is recorded even after an empty path, so later edges still connect to
                // it.
                FullPathTiles.Add(currentTile);

                prevPoint = currentTile;

                // Only a null path stops the walk; tiles for later points are then not collected,
                // so no edges are built for them.
                if (path == null)
                {
                    break;
                }
            }

           prevTilesCount = FullPathTiles.Count;
           if (prevTilesCount > 0)
           {
               PCTerrainGridTile prevTile = FullPathTiles[0];
               WallBetweenTwoTilesStruct lastTiles = default;
               // For i below the count, each step pairs FullPathTiles[i-1] with FullPathTiles[i];
               // the extra final step only inspects the last tile.
               for (int i = 1; i <= prevTilesCount; i++)
               {
                   PCTerrainGridTile tile = null;
                   PCTerrainGridTile left = null;
                   PCTerrainGridTile right = null;
                   
                   bool isLast = i == prevTilesCount;

                   if (i == 0 || isLast)
                   {
                       tile = prevTile;

                       bool currTileInRegion = ClusterManager.IsTileOnAvailableRegion(tile);

                       left = tile;
                       right = tile;
                       
                       PCTerrainGridTile leftNeighbor = controller.GetLeftNeighborTile(tile);
                       PCTerrainGridTile rightNeighbor = controller.GetRightNeighborTile(tile);
                       PCTerrainGridTile topNeighbor = controller.GetTopNeighborTile(tile);
                       PCTerrainGridTile bottomNeighbor = controller.GetBottomNeighborTile(tile);

                       bool bottomIsAvailable = bottomNeighbor != null && ClusterManager.IsTileOnAvailableRegion(bottomNeighbor);

                       if (leftNeighbor != null && !ClusterManager.AreTilesInSameClusterOrRegion(leftNeighbor, tile))
                       {
                           bool topNeighborExist = topNeighbor != null && ClusterManager.IsTileOnAvailableRegion(topNeighbor);

                           if (isLast && anyPoints)
                           {
                               if (!currTileInRegion || bottomIsAvailable)
                               {
                                   break;
                               }
                               else
                               {
                                   break;
                               }
                           }
                           else if (!topNeighborExist)
                           {
                               continue;
                           }
                           left = leftNeighbor;
                       }
                       else if (bottomNeighbor != null && !ClusterManager.AreTilesInSameClusterOrRegion(bottomNeighbor, tile))
                       {
                           bool rightNeighborExist = rightNeighbor != null && ClusterManager.IsTileOnAvailableRegion(rightNeighbor);

                           if (isLast && anyPoints)
                           {
                               if (!currTileInRegion || rightNeighborExist)
                               {
                                   break;
                               }
                               else
                               {
                                   break;
                               }
                           }

                           else if (!rightNeighborExist)
                           {
                               continue;
                           }
                           left = bottomNeighbor;
                       }
                       else if (rightNeighbor != null && !ClusterManager.AreTilesInSameClusterOrRegion(rightNeighbor, tile))
                       {
                           if (!ClusterManager.IsTileOnAvailableRegion(rightNeighbor))
                           {
                               continue;
                           }

                           right = rightNeighbor;
                       }
                       else if (topNeighbor != null && !ClusterManager.AreTilesInSameClusterOrRegion(topNeighbor, tile))
                       {
                           if (!ClusterManager.IsTileOnAvailableRegion(topNeighbor))
                           {
                               continue;
                           }

                           right = topNeighbor;
                       }
                       else
                       {
                           PCTerrainGridTile rightTopNeighbor = controller.GetRightTopNeighborTile(tile);
                           if (rightTopNeighbor != null && !ClusterManager.AreTilesInSameClusterOrRegion(rightTopNeighbor, tile))
                           {
                               continue;
                           }
                           continue;
                       }

                       if (left == right)
                       {
                           continue;
                       }
                       if (isLast)
                       {
                           break;
                       }
                   }
                   else
                   {
                       tile = FullPathTiles[i];
                       left = tile;
                       right = tile;
                       
                       // Orders the pair so left is the lower or more leftward tile; for example
                       // prev (3,5) and tile (4,5) give left (3,5), while prev (4,5) and tile
                       // (4,4) give left (4,4) and right (4,5). A repeated tile gives left equal
                       // to right, so no edge is made.
                       if (prevTile.GlobalIndex_X < tile.GlobalIndex_X || prevTile.GlobalIndex_Y < tile.GlobalIndex_Y)
                       {
                           left = prevTile;
                       }
                       else
                       {
                           right = prevTile;
                       }
                   }
               
                   if (left != right)
                   {
                       // From the third path tile on, stepping from a tile that is the left or
                       // bottom side of an existing wall onto one that is not refuses the proposed
                       // end.
                       if (CanAddProposedEndTile && i > 1 && tile != prevTile)
                       {
                           if (prevTile.ClusterWalls.Any(w => w.LeftOrBottomTile == prevTile)
                               && !tile.ClusterWalls.Any(w => w.LeftOrBottomTile == tile))
                           {
                               CanAddProposedEndTile = false;
                           }
                       }
        
                       // Records the crossing between the two path tiles, reusing an existing
                       // wall's data when there is one.
                       TilesForWallGroups.Add(GetOrCreateWallBetweenTwoTiles(left, right));
        
                       // A horizontal step adds the edge between the right tile and the tile above
                       // it, and a vertical step adds the edge between the right tile and the tile
                       // to its right; for example, step (3,5)->(4,5) adds the edge between (4,5)
                       // and (4,6).
                       if (left.GlobalIndex_Y == right.GlobalIndex_Y)
                       {
                           PCTerrainGridTile topNeighbor = controller.GetTopNeighborTile(right);
                           if (topNeighbor != null)
                           {
                               TryAddWallBetweenTwoTilesList(GetOrCreateWallBetweenTwoTiles(right, topNeighbor));
                           }
                       }
                       else
                       {
                           PCTerrainGridTile rightNeighbor = controller.GetRightNeighborTile(right);
                           if (rightNeighbor != null)
                           {
                               TryAddWallBetweenTwoTilesList(GetOrCreateWallBetweenTwoTiles(right, rightNeighbor));
                           }
                       }
                   }
        
                   prevTile = tile;
               }
        
               // The newest side edge decides whether the wall now ends on an existing wall or a
               // boundary.
               lastTiles = WallBetweenTwoTilesList.LastOrDefault();
               
               if (lastTiles != default)
               {
                   // Top-right corner of the last path tile in the XZ plane; for example
                   // UnitsPerTile 2 and center (10, 0, 6) give (11, 7).
                   float halfUnitPerTile = 0.5f * TerrainGridManager.UnitsPerTile;
                   Vector2 additionalVector = new Vector2(prevTile.CenterPosition.x + halfUnitPerTile, prevTile.CenterPosition.z + halfUnitPerTile);
                   if (WillConnectedNewWallWithExistingWallOnNeighbor(lastTiles, additionalVector))
                   {
                       ShouldBeFinishedBecauseEndOfRegion = true;
                   }
                    
                   // A wall that ends back at its first tile also counts as finished if a platform
                   // tile lies in that tile's 2x2 block.
                   if (!ShouldBeFinishedBecauseEndOfRegion && prevTile == firstTile)
                   {
                       foreach (PCTerrainGridTile tile in prevTile.GetNeighborTiles((0, 0), (1, 0), (0, 1), (1, 1)))
                       {
                           if (tile != null && tile.IsPlatformTile())
                           {
                               ShouldBeFinishedBecauseEndOfRegion = true;
                               break;
                           }
                       }
                   }
               }
           }

            CheckWillDisconnectClusterFromDeepWater();
        }

        /// <summary>
        /// Runs only when the proposed end is still allowed and the wall counts as finished;
        /// otherwise it just clears the invalid tiles. It finds the first and last side edges whose
        /// two tiles share a cluster, meaning edges that split an existing cluster.
        /// </summary>
        private void CheckWillDisconnectClusterFromDeepWater()
        {
            if (CanAddProposedEndTile && ShouldBeFinishedBecauseEndOfRegion)
            {
                WallBetweenTwoTilesStruct firstWall = default;
                foreach (WallBetweenTwoTilesStruct wall in WallBetweenTwoTilesList)
                {
                    if (firstWall == default && wall.LeftOrBottomTile.GetClusterOnTile() == wall.RightOrTopTile.GetClusterOnTile())
                    {
                        firstWall = wall;
                        break;
                    }
                }
                
                // If no edge splits a cluster, the end is refused, and the method returns before
                // invalid tiles are cleared.
                if (firstWall == default)
                {
                    CanAddProposedEndTile = false;
                    return;
                }

                // Searching backwards always finds an entry here, at worst the same one as
                // firstWall, because firstWall already matched the condition.
                WallBetweenTwoTilesStruct lastWall = default;
                for (int i = WallBetweenTwoTilesList.Count - 1; i >= 0; i--)
                {
                    WallBetweenTwoTilesStruct wall = WallBetweenTwoTilesList[i];
                    if (lastWall == default && wall.LeftOrBottomTile.GetClusterOnTile() == wall.RightOrTopTile.GetClusterOnTile())
                    {
                        lastWall = wall;
                        break;
                    }
                }

                // Passed as the margin argument to RecalculateAreaClusterTiles, which limits the
                // local area check.
                int margin = 10;
                PCTerrainGridTile firstWallLeftOrBottomTile = firstWall.LeftOrBottomTile;
                PCTerrainGridTile firstWallRightOrTopTile = firstWall.RightOrTopTile;
                bool firstWallLeftOrBottomTileConnected = false;
                bool firstWallRightOrTopTileConnected = false;
                
                // True only when every given tile passes the local deep-water check.
                bool AreNeighborTilesConnectedWithDeepWater(PCTerrainGridTile[] tilesToCheck)
                {
                    int amount = 0;
                    foreach (PCTerrainGridTile tileToCheck in tilesToCheck)
                    {
                        if  (IsNeighborTileConnectedWithDeepWater(tileToCheck))
                        {
                            amount++;
                        }
                    }
                    return amount == tilesToCheck.Length;
                }

                // Runs the full cluster recalculation, with the proposed edges as walls, only for
                // sides of the first wall not already confirmed; it fails when a recalculation
                // fails or the resulting cluster touches neither deep water nor a platform, and
                // CurrentlyCalculatedCluster then still holds the failing side.
                bool TryRecalculateClusterTilesForProposedWall()
                {
                    if (firstWallLeftOrBottomTileConnected == false)
                    {
                        if (ClusterManager.RecalculateClusterTiles(new Vector2Int(firstWallLeftOrBottomTile.GlobalIndex_X, firstWallLeftOrBottomTile.GlobalIndex_Y), WallBetweenTwoTilesList) == false)
                        {
                            return false;
                        }
                        if ((ClusterManager.CurrentlyCalculatedCluster.IsConnectedWithDeepWater
                                || ClusterManager.CurrentlyCalculatedCluster.IsConnectedWithPlatform) == false)
                        {
                            return false;
                        }
                    }
                    if (firstWallRightOrTopTileConnected == false)
                    {
                        if (ClusterManager.RecalculateClusterTiles(new Vector2Int(firstWallRightOrTopTile.GlobalIndex_X, firstWallRightOrTopTile.GlobalIndex_Y), WallBetweenTwoTilesList) == false)
                        {
                            return false;
                        }
                        if ((ClusterManager.CurrentlyCalculatedCluster.IsConnectedWithDeepWater
                                || ClusterManager.CurrentlyCalculatedCluster.IsConnectedWithPlatform) == false)
                        {
                            return false;
                        }
                    }
                    return true;
                }

                // Checks the four orthogonal neighbors: a platform counts at once, and deep water
                // counts only when neither an existing wall nor a proposed edge separates it;
                // failing that, an area recalculation within the margin decides.
                bool IsNeighborTileConnectedWithDeepWater(PCTerrainGridTile tileToCheck)
                {
                    PCTerrainGridTile[] neighborTiles = tileToCheck.GetNeighborTiles(new ValueTuple<int, int>(-1, 0),
                        new ValueTuple<int, int>(1, 0), new ValueTuple<int, int>(0, -1), new ValueTuple<int, int>(0, 1));
                    
                    bool isConnectedWithDeepWater = false;
                    foreach (PCTerrainGridTile neighborTile in neighborTiles)
                    {
                        if (neighborTile == null)
                        {
                            continue;
                        }
                        if (neighborTile.IsPlatformTile())
                        {
                            isConnectedWithDeepWater = true;
                            break;
                        }
                        if (ClusterManager.TryGetWallBetweenTiles(tileToCheck, neighborTile, out PCClusterWall w) == false
                            && WallBetweenTwoTilesList.Any(oppositeTiles => oppositeTiles.IsWallBetween(tileToCheck, neighborTile)) == false)
                        {
                            if (neighborTile.IsDeepWater())
                            {
                                isConnectedWithDeepWater = true;
                                break;
                            }
                        }
                    }
                    if (isConnectedWithDeepWater == false)
                    {
                        if (ClusterManager.RecalculateAreaClusterTiles(tileToCheck.GlobalIndexVector, WallBetweenTwoTilesList, margin))
                        {
                            if (ClusterManager.CurrentlyCalculatedCluster.IsConnectedWithDeepWater
                                || ClusterManager.CurrentlyCalculatedCluster.IsConnectedWithPlatform)
                            {
                                isConnectedWithDeepWater = true;
                            }
                        }
                    }
                    return isConnectedWithDeepWater;
                }

                // Sets the per-side flags before the full recalculation runs, so sides confirmed
                // here are skipped there.
                bool CheckFirstWallIsConnectedWithDeepWater()
                {
                    firstWallLeftOrBottomTileConnected = IsNeighborTileConnectedWithDeepWater(firstWallLeftOrBottomTile);
                    firstWallRightOrTopTileConnected = IsNeighborTileConnectedWithDeepWater(firstWallRightOrTopTile);
                    return firstWallLeftOrBottomTileConnected && firstWallRightOrTopTileConnected;
                }

                // The last wall is checked first; only if one of its sides fails does the first
                // wall's local check run, and only if that also fails does the costly full
                // recalculation run.
                if (!AreNeighborTilesConnectedWithDeepWater(new[]{lastWall.LeftOrBottomTile, lastWall.RightOrTopTile}) 
                    && !CheckFirstWallIsConnectedWithDeepWater())
                {
                    if (!TryRecalculateClusterTilesForProposedWall())
                    {
                        CanAddProposedEndTile = false;
                        // Uses the tiles of the cluster from the failing recalculation, taken
                        // before the calculated cluster is cleared.
                        SetInvalidClusterTiles(ClusterManager.CurrentlyCalculatedCluster.Tiles);
                    }

                    // On refusal it returns so the invalid tiles stay shown; on success it falls
                    // through and clears them.
                    ClusterManager.ClearCurrentlyCalculatedCluster();
                    if (!CanAddProposedEndTile)
                    {
                        return;
                    }
                }
            }

            ClearInvalidClusterTiles();
        }

        /// <summary>
        /// A non-empty set creates InvalidCluster if needed and stores the set; a null or empty set
        /// empties an existing non-empty one; the event fires only in those two cases.
        /// </summary>
        public void SetInvalidClusterTiles(HashSet<PCTerrainGridTile> invalidTiles)
        {
            bool tilesChanged = false;
            
            if (invalidTiles != null && invalidTiles.Count > 0)
            {
                if (InvalidCluster == null)
                {
                    InvalidCluster = new InvalidClusterData();
                }
                InvalidCluster.Setup(invalidTiles);

                tilesChanged = true;
            }
            else if (InvalidCluster != null && InvalidCluster.Tiles.IsNullOrEmpty() == false)
            {
                InvalidCluster.Setup(null);
                tilesChanged = true;
            }

            if (tilesChanged)
            {
                this.EventInvalidClustersTilesChanged?.Invoke(this);
            }
        }

        public void ClearInvalidClusterTiles()
        {
            if (InvalidCluster != null && InvalidCluster.Tiles.IsNullOrEmpty() == false)
            {
                InvalidCluster.Setup(null);
                this.EventInvalidClustersTilesChanged?.Invoke(this);
            }
        }
        
        /// <summary>
        /// Holds the tiles to show as invalid; GetCluster returns null because no real cluster
        /// backs these tiles. Setup empties the current set and then keeps a reference to the given
        /// set, or leaves the emptied set when given null.
        /// </summary>
        [JsonIgnoreSerialization]
        public class InvalidClusterData : IClusterData
        {
            public HashSet<PCTerrainGridTile> Tiles { get; private set; }

            public PCCluster GetCluster()
            {
                return null;
            }

            public void Setup(HashSet<PCTerrainGridTile> tiles)
            {
                if (Tiles.IsNullOrEmpty() == false)
                {
                    Tiles.Clear();
                }
                if (tiles != null)
                {
                    Tiles = tiles;
                }
            }
        }
        #endregion
        
        #region Public Methods
        /// <summary>
        /// Duplicates are found with Contains, which uses the struct's equality; a duplicate is
        /// only logged and skipped.
        /// </summary>
        public void TryAddWallBetweenTwoTilesList(WallBetweenTwoTilesStruct wallToAdd)
        {
            if (WallBetweenTwoTilesList.Contains(wallToAdd))
            {
                Debug.LogWarning("WallBetweenTwoTilesList already contains the same at " + wallToAdd.CenterPosition);
                return;
            }
            WallBetweenTwoTilesList.Add(wallToAdd);
        }

        /// <summary>
        /// Collects wall-end positions from walls on every neighbor of the edge's LeftOrBottomTile
        /// and from edges along region-availability boundaries, then returns true if the given
        /// position, or the edge's own ends when the position is zero, nearly matches any of them
        /// on both axes.
        /// </summary>
        private bool WillConnectedNewWallWithExistingWallOnNeighbor(WallBetweenTwoTilesStruct wallToCheck, Vector2 wallEndPositionToCheck)
        {
            if (wallToCheck == default)
            {
                return false;
            }
        
            PCTerrainGridController terrainGridController = this.TerrainGridController.Value;
            
            PCTerrainGridTile tile = wallToCheck.LeftOrBottomTile;
            bool isTileAvailable = ClusterManager.IsTileOnAvailableRegion(tile);
            IReadOnlyList<PCTerrainGridTile> neighborTiles = terrainGridController.GetAllNeighborTiles(tile);

            HashSet<WallBetweenTwoTilesStruct> possibleWalls = new HashSet<WallBetweenTwoTilesStruct>();
            HashSet<Vector2> possibleWallEndsPositions = new HashSet<Vector2>();

            foreach (PCTerrainGridTile neighborTile in neighborTiles)
            {
                possibleWalls.AddRange(neighborTile.ClusterWalls.Select(w => w.OppositeTiles));
            
                // An orthogonal neighbor on the other side of the boundary gives the edge between
                // the two tiles; a diagonal one gives edges to both corner tiles, for example tile
                // (4,4) and neighbor (5,5) give the corner tiles (5,4) and (4,5).
                if (neighborTile != tile && isTileAvailable != ClusterManager.IsTileOnAvailableRegion(neighborTile))
                {
                    if (tile.GlobalIndex_X == neighborTile.GlobalIndex_X || tile.GlobalIndex_Y == neighborTile.GlobalIndex_Y)
                    {
                        possibleWalls.Add(new WallBetweenTwoTilesStruct(neighborTile, tile));
                    }
                    else
                    {
                        PCTerrainGridTile mirrorTile1 = terrainGridController.GetTile(neighborTile.GlobalIndex_X, tile.GlobalIndex_Y);
                        possibleWalls.Add(new WallBetweenTwoTilesStruct(neighborTile, mirrorTile1));
                        PCTerrainGridTile mirrorTile2 = terrainGridController.GetTile(tile.GlobalIndex_X, neighborTile.GlobalIndex_Y);
                        possibleWalls.Add(new WallBetweenTwoTilesStruct(neighborTile, mirrorTile2));
                    }
                }
            }

            foreach (WallBetweenTwoTilesStruct possibleWall in possibleWalls)
            {
                possibleWallEndsPositions.AddRange(possibleWall.GetWallEndsPositions());
            }

            List<Vector2> wallEndsToCheck;
        
            if (!wallEndPositionToCheck.IsZero())
            {
                wallEndsToCheck = new List<Vector2>();
                wallEndsToCheck.Add(wallEndPositionToCheck);
            }
            else
            {
                wallEndsToCheck = wallToCheck.GetWallEndsPositions();
            }
        
            foreach (Vector2 wallEndPosition in wallEndsToCheck)
            {
                foreach (Vector2 possibleWallEndsPosition in possibleWallEndsPositions)
                {
                    if (wallEndPosition.x.IsAlmostEqual(possibleWallEndsPosition.x)
                        && wallEndPosition.y.IsAlmostEqual(possibleWallEndsPosition.y))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Edges that already have a wall return that wall's OppositeTiles; CreateWallSegments
        /// builds only entries whose ClusterWallHandle is null.
        /// </summary>
        private WallBetweenTwoTilesStruct GetOrCreateWallBetweenTwoTiles(PCTerrainGridTile tileA, PCTerrainGridTile tileB)
        {
            if (ClusterManager.TryGetWallBetweenTiles(tileA, tileB, out PCClusterWall wall))
            {
                return wall.OppositeTiles;
            }
            return new WallBetweenTwoTilesStruct(tileA, tileB);
        }
        #endregion
        #region  Cleanup
		/// <summary>
		/// Needs a prior recalculation to fill WallBetweenTwoTilesList; existing segments only
		/// trigger a logged error and creation still continues, after which the divider is handed
		/// to ClusterManager.
		/// </summary>
		public void ApplyWallSegments()
        {
            if (WallSegments.Count > 0)
            {
                Debug.LogError($"{nameof(ApplyWallSegments)}: WallSegments.Count > 0");
            }
            if (WallBetweenTwoTilesList.IsNullOrEmpty())
            {
                Debug.LogError($"{nameof(ApplyWallSegments)} - No {nameof(WallBetweenTwoTilesList)}!");
                return;
            }
            CreateWallSegments(WallBetweenTwoTilesList);

            ClusterManager.ApplyClusterDivider(this);
        }

        /// <summary>
        /// Iterates a ToList copy, so the loop does not depend on WallSegments staying unchanged
        /// while each wall is disposed.
        /// </summary>
        private void RemoveWallSegments()
        {
            foreach (VMPCClusterWall wallSegment in WallSegments.ToList())
            {
                wallSegment.Dispose();
            }
            WallSegments.Clear();
        }

        private void CreateWallSegments(List<WallBetweenTwoTilesStruct> wallBetweenTwoTilesList)
        {
            foreach (WallBetweenTwoTilesStruct wallBetweenTwoTiles in wallBetweenTwoTilesList)
            {
                if (wallBetweenTwoTiles.ClusterWallHandle == null)
                {
                    if (!CanCreateWallSegment(wallBetweenTwoTiles))
                    {
                        Debug.LogError($"PCClustersDivider.CreateWallSegments() - Wall already exist between {wallBetweenTwoTiles.LeftOrBottomTile.GlobalIndexVector} and {wallBetweenTwoTiles.RightOrTopTile.GlobalIndexVector}");
                    }
                    else
                    {
                        CreateWallSegment(wallBetweenTwoTiles.LeftOrBottomTile, wallBetweenTwoTiles.RightOrTopTile);
                    }
                }
            }
        }

        /// <summary>
        /// Looks only at walls stored on the left or bottom tile for one already between the same
        /// two tiles.
        /// </summary>
        public bool CanCreateWallSegment(WallBetweenTwoTilesStruct wallBetweenTwoTiles)
        {
            return !wallBetweenTwoTiles.LeftOrBottomTile
                .ClusterWalls.Any(wall => 
                    wall.IsWallBetween(wallBetweenTwoTiles.LeftOrBottomTile, wallBetweenTwoTiles.RightOrTopTile));
        }

        /// <summary>
        /// Each new wall is kept in WallSegments so that Dispose can remove it later.
        /// </summary>
        private VMPCClusterWall CreateWallSegment(PCTerrainGridTile leftOrBottomTile, PCTerrainGridTile rightOrTopTile)
        {
            VMPCClusterWall wallSegment = ClusterManager.CreateClusterWall(this, leftOrBottomTile, rightOrTopTile);

            WallSegments.Add(wallSegment);

            return wallSegment;
        }
        
		/// <summary>
		/// Order matters here: walls are removed and listeners are told while the object still
		/// exists, then the object is destroyed and ClusterManager is told the cluster state
		/// changed.
		/// </summary>
		public void Dispose()
        {
            RemoveWallSegments();

            EventClustersDividerDisposed?.Invoke(this);

            DestroyImmediate(this);

            ClusterManager.NotifyClusterStateChange();
        }

        #endregion

        #region Selection handling

        /// <summary>
        /// Selection only raises events; any reaction to it is up to the subscribers.
        /// </summary>
        public void SelectClustersDivider()
        {
            EventClustersDividerSelected?.Invoke(this);
        }

        public void DeselectClustersDivider()
        {
            EventClustersDividerDeselected?.Invoke(this);
        }
        #endregion
    }
}
