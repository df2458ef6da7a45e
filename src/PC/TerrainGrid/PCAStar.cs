/*
 * Plugs game rules into a generic A* search over terrain tiles. CanStartPathFinding refuses a
 * search during quit or reload, or when tiles, data or logistic state are missing. Otherwise it
 * needs either terrain flags that cover the goal or region reachability.
 * IsNeighborAvailableForNode decides, step by step, whether a tile may be entered, using the path
 * check type, region connectors and path-user modifiers. OnStartPathFinding prepares the modifiers
 * and stores the interior tiles of the start and goal structures in the output data. No thread is
 * offered while a save is running.
 */
using VM.Pathfinding;
using PC.Conditions;
using PC.Logistics;
using PC.Tokens;
using System.Collections.Generic;

namespace PC.TerrainGrid
{
    using PC.Extensions;
    using System;
    using UnityEngine;
    using IXRANEX;
    using Object = UnityEngine.Object;

    [JsonIgnoreSerialization]
    public class PCAStar : VMAStar<PCAStarNode, PCPathFindingData>
    {
        /// <summary>
        /// Supplies the region state for start checks and the height rule used at region
        /// connectors.
        /// </summary>
        PCLogisticManager LogisticManager;
        IGameManager GameManager;

        public PCAStar(int threadsToUse, PCLogisticManager logisticManager, IGameManager gameManager) : base(threadsToUse)
        {
            GameManager = gameManager;
            LogisticManager = logisticManager;
        }

        /// <summary>
        /// Each guard logs a warning and returns false, so a missing piece refuses the search
        /// before it starts.
        /// </summary>
        protected override bool CanStartPathFinding(PCAStarNode start, PCAStarNode goal, PCPathFindingData outputData)
        {
            if (PCGameController.gameReloadingOrQuitting)
            {
                Debug.LogWarning("start - game is during quit or reload.");
                return false;
            }
            if (start == null)
            {
                Debug.LogWarning("start is null! Returning false.");
                return false;
            }
            if (start.Tile == null)
            {
                Debug.LogWarning("Tile is null! Returning false.");
                return false;
            }
            if (goal == null)
            {
                Debug.LogWarning("goal is null! Returning false.");
                return false;
            }
            if (goal.Tile == null)
            {
                Debug.LogWarning("Tile is null! Returning false.");
                return false;
            }
            if (goal.Tile.DefinitionAsset == null)
            {
                Debug.LogWarning("DefinitionAsset is null! Returning false.");
                return false;
            }
            if (goal.Tile.DefinitionAsset.Data == null)
            {
                Debug.LogWarning("Data is null! Returning false.");
                return false;
            }
            if (outputData == null)
            {
                Debug.LogWarning("outputData is null! Returning false.");
                return false;
            }
            if (LogisticManager == null)
            {
                Debug.LogWarning("LogisticManager is null! Returning false.");
                return false;
            }

            var logisticManagerState = LogisticManager.GetState();
            if (logisticManagerState == null)
            {
                Debug.LogWarning("logisticManagerState is null! Returning false.");
                return false;
            }
            if (logisticManagerState.RegionsController == null)
            {
                Debug.LogWarning("RegionsController is null! Returning false.");
                return false;
            }

            // The flag tests use bitwise AND, so AllowedTerrain must hold both the goal's full
            // terrain type and DeepWater. When either is missing, the search is allowed only if
            // the regions controller reports the goal tile reachable from the start tile.
            return ((outputData.AllowedTerrain & goal.Tile.DefinitionAsset.Data.Type) == goal.Tile.DefinitionAsset.Data.Type &&
            (outputData.AllowedTerrain & PCDataTilesTuple.EType.DeepWater) == PCDataTilesTuple.EType.DeepWater) ||
            logisticManagerState.RegionsController.IsTileReachable(start.Tile, goal.Tile);
        }

        protected override bool IsNeighborAvailableForNode(PCAStarNode node, PCAStarNode neighbor, PCPathFindingData outputData)
        {
            // A search still running when the game quits or reloads stops here, before the tiles
            // that the teardown disposes are read.
            if (PCGameController.gameReloadingOrQuitting)
            {
                return false;
            }

            var tile = neighbor.Tile;
            var ifNeighborIsStructureOrPlatform = tile.Content.IsStructureOrPlatform;

            // Paths between citizens and buildings accept every neighbor, with no structure,
            // connector or height test.
            if (outputData.PathCheckType == EPathCheckType.CitizenToBuilding || outputData.PathCheckType == EPathCheckType.BuildingToCitizen)
            {
                return true;
            }

            if (outputData.PathCheckType == EPathCheckType.AnyExceptOwnBuilding)
            {
                // Refuses a structure or platform tile whose global indices are both lower than
                // those of its structure's TopRightTile, so only the top row and right column stay
                // open. Example: with TopRightTile at (12, 8), tile (10, 7) is refused, while (12,
                // 7) and (10, 8) are allowed.
                if (ifNeighborIsStructureOrPlatform &&
                    tile.TryGetStructure(out var structure) && tile.GlobalIndex_X < structure.TopRightTile.GlobalIndex_X && tile.GlobalIndex_Y < structure.TopRightTile.GlobalIndex_Y)
                {
                    return false;
                }

                return true;
            }

            var nodeTile = node.Tile;
            // A step that leaves or enters a region connector depends only on the height rule or a
            // ladder, and the modifier check below is skipped. The connector tile is always passed
            // as the first argument.
            if (nodeTile.Content.IsRegionConnector)
            {
                return CheckRegionConnectorAllowsToGoOnNeighborTile(nodeTile, tile);
            }
            else if (tile.Content.IsRegionConnector)
            {
                return CheckRegionConnectorAllowsToGoOnNeighborTile(tile, nodeTile);
            }

            bool allowToGo = true;
            var modifier = outputData.Modifiers;
            // The modifier test looks at the current node's tile, not the neighbor's. When there
            // is no modifier object, or the path user is neither of the two listed, the step stays
            // allowed.
            if (modifier)
            {
                switch (modifier.PathUser)
                {
                    case PCPathFindingDataModifiers.EPathUser.Citizen:
                        allowToGo = nodeTile.IsHighRegionAvailable();
                        break;
                    case PCPathFindingDataModifiers.EPathUser.ScavengerCamp:
                        allowToGo = nodeTile.IsHighRegionAvailable(false, true);
                        break;
                }
            }

            if (allowToGo) return true;

            return false;
        }

        /// <summary>
        /// Allowed when the logistic manager accepts the height difference between the two tiles,
        /// and otherwise only when a ladder joins them.
        /// </summary>
        bool CheckRegionConnectorAllowsToGoOnNeighborTile(PCTerrainGridTile nodeTile, PCTerrainGridTile neighborTile)
        {
            if (LogisticManager.IsHeightDifferenceAllowedToWalk(nodeTile, neighborTile)) return true;

            return PCTerrainGridTile.IsLadderBetweenTiles(nodeTile, neighborTile);
        }

        protected override void OnStartPathFinding(PCAStarNode start, PCAStarNode goal, PCPathFindingData outputData)
        {
            // Modifiers are prepared for outputData.ThreadUsedToCalculate before the base start
            // step runs. An ignore set keeps its previous value in outputData when its node yields
            // no world object.
            outputData.Modifiers.PrepareModifiersByAssets(this, outputData.ThreadUsedToCalculate);
            base.OnStartPathFinding(start, goal, outputData);

            start.SetWorldObject();
            goal.SetWorldObject();

            var startObj = start.GetWorldObject();
            if (startObj != null)
            {
                outputData.StartTilesAllowedToIgnore = GetTilesAllowedToIgnore(startObj);
            }

            var endObj = goal.GetWorldObject();
            if (endObj != null)
            {
                outputData.EndTilesAllowedToIgnore = GetTilesAllowedToIgnore(endObj);
            }
        }

        protected override void OnBeginCalculatePathFinding(PCPathFindingData outputData)
        {
            base.OnBeginCalculatePathFinding(outputData);
        }

        protected override void OnFinishCalculatePathFinding(PCPathFindingData outputData)
        {
            base.OnFinishCalculatePathFinding(outputData);
        }

        /// <summary>
        /// Returns the interior tiles of a structure, meaning those whose horizontal and vertical
        /// neighbors all belong to the same structure. It returns null for anything that is not a
        /// structure, for a disposed structure or one without occupied tiles, and when both sides
        /// are under 3. Example: a 3×3 structure in open ground yields only its center tile, while
        /// a 3×2 one has no interior, so its empty set also becomes null.
        /// </summary>
        HashSet<PCTerrainGridTile> GetTilesAllowedToIgnore(object sourceObject)
        {
            if (sourceObject is PCStructureInstance structure)
            {
                var occupiedTiles = structure.OccupiedTiles;

                if (structure._WasDisposed || occupiedTiles.IsNullOrEmpty())
                {
                    return null;
                }

                if (structure.GetWidth() < 3 && structure.GetLength() < 3)
                {
                    return null;
                }

                HashSet<PCTerrainGridTile> resultTiles = new();

                foreach (var tile in occupiedTiles)
                {
                    bool hasNeighborNotThisSourceStructure = false;
                    foreach (var neighborTile in tile.GetHorizontalAndVerticalNeighborTilesWithoutThis())
                    {
                        if (!occupiedTiles.Contains(neighborTile))
                        {
                            hasNeighborNotThisSourceStructure = true;
                            break;
                        }
                    }
                    if (!hasNeighborNotThisSourceStructure)
                    {
                        resultTiles.Add(tile);
                    }
                }

                if (resultTiles.Count > 0)
                {
                    return resultTiles;
                }
            }

            return null;
        }

        /// <summary>
        /// No search is given a thread while the game manager reports a save in progress.
        /// </summary>
        protected override bool IsAnyThreadAvailable()
        {
            return !GameManager.IsSaving() && base.IsAnyThreadAvailable();
        }
    }
}
