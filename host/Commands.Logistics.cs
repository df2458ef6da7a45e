using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PC;
using PC.Citizens;
using PC.Logistics;
using PC.TerrainGrid;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The logistics commands: stock, walking paths, roads, heaps, exploring and deposit spawners,
    /// each passed to the call that the game's screens make.
    /// </summary>
    public partial class Commands
    {
        private const int LogisticsMaxWaitFrames = 600;

        partial void AddLogisticsCommands()
        {
            JobCommands["res"] = Res;
            JobCommands["path"] = WalkPath;
            JobCommands["road"] = Road;
            JobCommands["unroad"] = Unroad;
            JobCommands["heap"] = Heap;
            JobCommands["explore"] = Explore;
            JobCommands["spawner"] = Spawner;
        }

        private PCResourceManager ResourceManager => Game.Container.Resolve<PCResourceManager>();

        private PCLogisticManager LogisticManager => Game.Container.Resolve<PCLogisticManager>();

        private IXRANEX.VMSerializableScriptableObject.VMGenericFactory Factory => Game.Container.Resolve<IXRANEX.VMSerializableScriptableObject.VMGenericFactory>();

        private static PCTerrainGridController Grid => PCTerrainGridController.Instance;

        /// <summary>
        /// res &lt;resource&gt; [+n|-n]: GetResourceAmount; AddResourcesForDebugPurpose; TakeResources.
        /// </summary>
        private void Res(string[] words)
        {
            if (words.Length < 2 || words.Length > 3)
            {
                throw new ArgumentException("usage: res <resource> [<+n|-n>]");
            }
            string id = words[1];
            if (ResourceManager.GetResourceAmount(id) < 0)
            {
                throw new ArgumentException($"no resource '{id}' (known: {string.Join(", ", ResourceManager.GetState().ResourceById.Keys)})");
            }
            if (words.Length == 3)
            {
                if (!int.TryParse(words[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int change)
                    || (words[2][0] != '+' && words[2][0] != '-'))
                {
                    throw new ArgumentException($"'{words[2]}' is not +n or -n");
                }
                if (change >= 0)
                {
                    ResourceManager.AddResourcesForDebugPurpose(id, change);
                }
                else
                {
                    int amount = ResourceManager.GetResourceAmount(id);
                    if (amount < -change)
                    {
                        throw new ArgumentException($"only {amount} {id} in stock");
                    }
                    ResourceManager.TakeResources(id, -change);
                }
            }
            PCResource resource = ResourceManager.GetResource(id);
            Console.WriteLine($"{id}={ResourceManager.GetResourceAmount(id)} (limit {resource.ResourceLimit})");
        }

        /// <summary>
        /// path &lt;x1&gt; &lt;y1&gt; &lt;x2&gt; &lt;y2&gt;: a citizen's walking path (PCLogisticPath, calculated by
        /// PCPathFinding's A* over the following frames).
        /// </summary>
        private void WalkPath(string[] words)
        {
            if (words.Length != 5)
            {
                throw new ArgumentException("usage: path <x1> <y1> <x2> <y2>");
            }
            PCTerrainGridTile start = LogisticsTile(words[1], words[2]);
            PCTerrainGridTile end = LogisticsTile(words[3], words[4]);
            PCLogisticManagerState state = LogisticManager.GetState();
            // A citizen's terrain and walking costs, as its position manager sets them up.
            PCPathFindingDataModifiers modifiers = Factory.Create<PCPathFindingDataModifiers>(state);
            modifiers.Initialize(null);
            PCLogisticPoint destination = Factory.Create<PCLogisticPoint>(state);
            destination.Initialize(new Vector2Int(end.GlobalIndex_X, end.GlobalIndex_Y), null);
            PCLogisticPath path = Factory.Create<PCLogisticPath>(state);
            path.Initialize(new Vector2Int(start.GlobalIndex_X, start.GlobalIndex_Y), destination,
                PCCitizen.AllowedTerrain, modifiers);
            for (int i = 0; i < LogisticsMaxWaitFrames && !path.IsCalculated(); i++)
            {
                Game.RunFrames(1);
            }
            Console.WriteLine(PathReport(path));
        }

        /// <summary>
        /// road &lt;road&gt; &lt;x1&gt; &lt;y1&gt; [&lt;x2&gt; &lt;y2&gt;]: one piece, or a line found by PCPathFinding.FindAPath
        /// (RoadBuildability); each tile the placement check accepts gets a road blueprint
        /// (CreateNewStructureAtTile), which builders then build.
        /// </summary>
        private void Road(string[] words)
        {
            if (words.Length != 4 && words.Length != 6)
            {
                throw new ArgumentException("usage: road <road> <x1> <y1> [<x2> <y2>]");
            }
            if (!LogisticManager.TryGetLogisticRoad(words[1], out PCLogisticRoad road))
            {
                throw new ArgumentException($"no road '{words[1]}' (known: {string.Join(", ", LogisticManager.GetAllRoads().Keys)})");
            }
            PCTerrainGridTile start = LogisticsTile(words[2], words[3]);
            List<PCTerrainGridTile> tiles = new List<PCTerrainGridTile> { start };
            if (words.Length == 6)
            {
                PCTerrainGridTile end = LogisticsTile(words[4], words[5]);
                List<PCAStarNode> nodes = PCPathFinding.Instance.FindAPath(start, end, AnyTerrain, EPathCheckType.RoadBuildability, out PCPathFindingData pathData, road);
                IXRANEX.VMScriptableObject.DestroyImmediate(pathData);
                if (nodes == null || nodes.Count == 0)
                {
                    throw new ArgumentException($"no line for a road from {start.GlobalIndex_X},{start.GlobalIndex_Y} to {end.GlobalIndex_X},{end.GlobalIndex_Y}");
                }
                tiles = nodes.Select(node => node.Tile).ToList();
            }

            List<string> placed = new List<string>();
            List<string> refused = new List<string>();
            foreach (PCTerrainGridTile tile in tiles)
            {
                PCTerrainGridSelectionStatusCollection reasons = new PCTerrainGridSelectionStatusCollection();
                string at = $"{tile.GlobalIndex_X},{tile.GlobalIndex_Y}";
                if (tile.Content.GetStructure() is PCStructureInstance structure && structure.GetBuildableArchetype() is PCLogisticRoad)
                {
                    continue;
                }
                if (!tile.IsAvailableForNewContent(road, checkRegionAvailability: true, isCurrentSelection: true,
                        requiredGroup: road.GetFirstTilesGroup(), selectionStatusCollection: reasons, withWarning: true))
                {
                    refused.Add($"{at} ({LogisticsReasons(reasons)})");
                    continue;
                }
                if (Grid.WorldObjectController.CreateNewStructureAtTile(road, tile) != null)
                {
                    placed.Add(at);
                }
            }
            if (placed.Count == 0)
            {
                throw new ArgumentException($"no {road.GetAssetID()} placed; refused: {string.Join(", ", refused)}");
            }
            Console.WriteLine($"{road.GetAssetID()} blueprints at {string.Join(" ", placed)}"
                + (refused.Count > 0 ? $"; refused {string.Join(", ", refused)}" : ""));
        }

        /// <summary>
        /// unroad &lt;x&gt; &lt;y&gt;: PCTerrainGridController.DemountObjectAtTile, which deconstructs a road or
        /// cancels its blueprint.
        /// </summary>
        private void Unroad(string[] words)
        {
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: unroad <x> <y>");
            }
            PCTerrainGridTile tile = LogisticsTile(words[1], words[2]);
            PCStructureInstance structure = tile.Content.GetStructure();
            if (structure == null || !(structure.GetBuildableArchetype() is PCLogisticRoad road))
            {
                throw new ArgumentException($"no road or road blueprint at {words[1]},{words[2]}");
            }
            bool built = structure.StructureType == EStructureType.Road;
            if (!Grid.DemountObjectAtTile(tile))
            {
                throw new ArgumentException($"the road at {words[1]},{words[2]} cannot be removed now");
            }
            Console.WriteLine($"{road.GetAssetID()} at {words[1]},{words[2]}: "
                + (built ? "deconstructing" : "blueprint cancelled"));
        }

        /// <summary>
        /// heap &lt;x&gt; &lt;y&gt; &lt;resource&gt; &lt;amount&gt;: PCResourceHeapManager.AddResourcesToHeap on the
        /// structure standing there (loot or rubble); porters haul it to storage. Without an amount,
        /// prints the structure's heaps.
        /// </summary>
        private void Heap(string[] words)
        {
            if (words.Length != 3 && words.Length != 5)
            {
                throw new ArgumentException("usage: heap <x> <y> [<resource> <amount>]");
            }
            PCTerrainGridTile tile = LogisticsTile(words[1], words[2]);
            PCStructureInstance structure = tile.Content.GetStructure();
            if (structure == null)
            {
                throw new ArgumentException($"no structure at {words[1]},{words[2]} to hold a heap");
            }
            PCResourceHeapManager heaps = structure.GetStructureResourceManager().HeapManager;
            if (words.Length == 5)
            {
                PCResource resource = ResourceManager.GetResourceAmount(words[3]) < 0 ? null : ResourceManager.GetResource(words[3]);
                if (resource == null)
                {
                    throw new ArgumentException($"no resource '{words[3]}' (known: {string.Join(", ", ResourceManager.GetState().ResourceById.Keys)})");
                }
                if (!int.TryParse(words[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount <= 0)
                {
                    throw new ArgumentException($"'{words[4]}' is not an amount");
                }
                heaps.AddResourcesToHeap(resource, amount, extendIfNotExist: true);
            }
            Console.WriteLine($"heaps at {words[1]},{words[2]}: {HeapsReport(heaps)}");
        }

        /// <summary>
        /// explore &lt;x&gt; &lt;y&gt;: a flag point (PCLogisticExplorationPoint, registered with
        /// PCExploreRequestsManager); an explorer walks there and reveals the hidden tiles around it.
        /// Refused when the logistic actions are all in use, as the flag tool is.
        /// </summary>
        private void Explore(string[] words)
        {
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: explore <x> <y>");
            }
            PCTerrainGridTile tile = LogisticsTile(words[1], words[2]);
            PCLogisticManagerState state = LogisticManager.GetState();
            if (!state.CanStartNewLogisticAction)
            {
                throw new ArgumentException($"all {state.MaxLogisticActions} logistic actions are in use");
            }
            PCLogisticExplorationPoint point = Factory.Create<PCLogisticExplorationPoint>(state);
            point.Initialize(new Vector2Int(tile.GlobalIndex_X, tile.GlobalIndex_Y));
            Console.WriteLine($"exploration point at {words[1]},{words[2]} (tile {tile.VisibilityController.CurrentVisibility}), "
                + $"requests {point.RequestProvider.Requests.Count}, logistic actions {state.CurrentLogisticActions}/{state.MaxLogisticActions}");
        }

        /// <summary>
        /// spawner &lt;id&gt; &lt;x&gt; &lt;y&gt;: PCResourceDepositSpawnersManagerState.CreateSpawner, whose timer places
        /// the deposit's building on free tiles in its range up to its limit. spawner &lt;x&gt; &lt;y&gt; prints
        /// the spawners there and the deposits in their range.
        /// </summary>
        private void Spawner(string[] words)
        {
            PCResourceDepositSpawnersManager spawners = Game.Container.Resolve<PCResourceDepositSpawnersManager>();
            if (words.Length == 4)
            {
                PCResourceDepositSpawnerAsset asset = spawners.SpawnersAssetSet.GetAssets().FirstOrDefault(a => a.Data.ID == words[1]);
                if (asset == null)
                {
                    throw new ArgumentException($"no spawner '{words[1]}' (known: {string.Join(", ", spawners.SpawnersAssetSet.GetAssets().Select(a => a.Data.ID))})");
                }
                PCTerrainGridTile tile = LogisticsTile(words[2], words[3]);
                spawners.GetState().CreateSpawner(asset, tile.CenterPosition);
                words = new[] { words[0], words[2], words[3] };
            }
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: spawner [<id>] <x> <y>");
            }
            PCTerrainGridTile at = LogisticsTile(words[1], words[2]);
            List<PCSpawnerInstance> here = spawners.GetState().Spawners.Where(spawner => spawner.PositionTile == at).ToList();
            if (here.Count == 0)
            {
                throw new ArgumentException($"no spawner at {words[1]},{words[2]}");
            }
            foreach (PCSpawnerInstance spawner in here)
            {
                IBuildableArchetype spawned = (spawner.ProvideData as PCResourceDepositSpawnerDataInstance)?.ResourceDepositToSpawn?.DefaultBuilding;
                List<PCStructureInstance> deposits = spawner.ProvideTilesInRange.Select(tile => tile.Content.GetStructure())
                    .Where(structure => structure != null && structure.GetBuildableArchetype() == spawned).Distinct().ToList();
                Console.WriteLine($"spawner {spawner.ProvideData.Id} at {words[1]},{words[2]}: {deposits.Count} {spawned?.GetAssetID()} in range"
                    + string.Concat(deposits.Select(structure => $" {structure.CenterTile.GlobalIndex_X},{structure.CenterTile.GlobalIndex_Y}({structure.StructureType})")));
            }
        }

        private static string HeapsReport(PCResourceHeapManager heaps)
        {
            return heaps.Heaps.Count == 0 ? "none"
                : string.Join(", ", heaps.Heaps.Select(heap => $"{heap.Resource.GetId()}={heap.HeapAmount}"));
        }

        private const PCDataTilesTuple.EType AnyTerrain = PCDataTilesTuple.EType.AvailableGround | PCDataTilesTuple.EType.UnavailableGround
            | PCDataTilesTuple.EType.ShallowWater | PCDataTilesTuple.EType.DeepWater;

        private static string LogisticsReasons(PCTerrainGridSelectionStatusCollection reasons)
        {
            reasons.StatusListAsOneString();
            List<string> texts = reasons.StatusList
                .Select(status => string.IsNullOrWhiteSpace(status.LocalisedDescription) ? $"{status.Type} {status.DescriptionKey}" : status.LocalisedDescription.Trim())
                .ToList();
            return texts.Count == 0 ? "the tile is not free for it" : string.Join("; ", texts);
        }

        private static string PathReport(PCLogisticPath path)
        {
            List<PCTerrainGridTile> tiles = path.IsCalculated() ? path.GetPathGridTiles() : null;
            if (tiles == null || tiles.Count == 0)
            {
                return "no path";
            }
            return $"path: {tiles.Count} tiles, cost {path.GetLogisticValue()}: "
                + string.Join(" ", tiles.Select(tile => $"{tile.GlobalIndex_X},{tile.GlobalIndex_Y}"));
        }

        private static PCTerrainGridTile LogisticsTile(string x, string y)
        {
            if (!int.TryParse(x, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int tileX)
                || !int.TryParse(y, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int tileY))
            {
                throw new ArgumentException($"'{x} {y}' is not a tile");
            }
            PCTerrainGridTile tile = Grid.GetTile(tileX, tileY);
            if (tile == null)
            {
                throw new ArgumentException($"no tile {tileX},{tileY} (the map spans {Grid.GetMinTileIndexX}..{Grid.GetMaxTileIndexX}, {Grid.GetMinTileIndexY}..{Grid.GetMaxTileIndexY})");
            }
            return tile;
        }
    }
}
