/*
 * Console commands that drive the game's logistics: each handler checks its word count, turns
 * coordinate words into grid tiles through LogisticsTile, calls the game's managers resolved from
 * Game.Container or the grid singleton, and prints a one-line report. Bad input throws
 * ArgumentException, and the message carries the usage or the known ids. The handlers keep no
 * state of their own, so each command reads the game's live state afresh. The spawner and derelict
 * commands first create something and then rewrite their words into the shorter form, so the same
 * listing branch reports the result. WalkPath advances game frames itself while it waits for an
 * asynchronous path search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PC;
using PC.Buildings;
using PC.Citizens;
using PC.Logistics;
using PC.TerrainGrid;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The logistics commands: stock, walking paths, roads, heaps, exploring, deposit spawners,
    /// gathering and derelicts, each passed to the call that the game's screens make.
    /// </summary>
    public partial class Commands
    {
        /// <summary>
        /// Upper bound on the frames WalkPath steps while it waits for its search; after 600 frames
        /// it prints whatever state the search has reached.
        /// </summary>
        private const int LogisticsMaxWaitFrames = 600;

        /// <summary>
        /// Each command word maps to its handler in JobCommands; because the indexer assigns, a
        /// later registration of the same word replaces this one.
        /// </summary>
        partial void AddLogisticsCommands()
        {
            JobCommands["res"] = Res;
            JobCommands["path"] = WalkPath;
            JobCommands["road"] = Road;
            JobCommands["unroad"] = Unroad;
            JobCommands["heap"] = Heap;
            JobCommands["spawner"] = Spawner;
            JobCommands["gather"] = Gather;
            JobCommands["gather-off"] = GatherOff;
            JobCommands["derelict"] = Derelict;
            JobCommands["scavenge"] = Scavenge;
            JobCommands["approach"] = Approach;
        }

        /// <summary>
        /// These properties resolve from the container on every access rather than caching a
        /// reference.
        /// </summary>
        private PCResourceManager ResourceManager => Game.Container.Resolve<PCResourceManager>();

        private PCLogisticManager LogisticManager => Game.Container.Resolve<PCLogisticManager>();

        private IXRANEX.VMSerializableScriptableObject.VMGenericFactory Factory => Game.Container.Resolve<IXRANEX.VMSerializableScriptableObject.VMGenericFactory>();

        /// <summary>
        /// The grid is the controller's static Instance, so this needs no container lookup.
        /// </summary>
        private static PCTerrainGridController Grid => PCTerrainGridController.Instance;

        /// <summary>
        /// res &lt;resource&gt; [+n|-n]: GetResourceAmount; AddResources within the room CanGatherMoreResource gives; TakeResources.
        /// </summary>
        private void Res(string[] words)
        {
            RequireGame();
            if (words.Length < 2 || words.Length > 3)
            {
                throw new ArgumentException("usage: res <resource> [<+n|-n>]");
            }
            string id = words[1];
            // A negative amount is taken to mean the id is unknown, and the error then lists every
            // key of the resource state.
            if (ResourceManager.GetResourceAmount(id) < 0)
            {
                throw new ArgumentException($"no resource '{id}' (known: {string.Join(", ", ResourceManager.GetState().ResourceById.Keys)})");
            }
            int over = 0;
            if (words.Length == 3)
            {
                // The change must both parse and begin with an explicit sign, so "5" is refused
                // although it parses; an empty word fails TryParse first, so the indexing after ||
                // never sees it.
                if (!int.TryParse(words[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int change)
                    || (words[2][0] != '+' && words[2][0] != '-'))
                {
                    throw new ArgumentException($"'{words[2]}' is not +n or -n");
                }
                // "+0" lands here as well and adds nothing.
                if (change >= 0)
                {
                    // Only the room that CanGatherMoreResource reports through its out value is
                    // used; its return value is ignored.
                    ResourceManager.CanGatherMoreResource(ResourceManager.GetResource(id), out int room);
                    // The additions travel in a temporary resource set made by the factory, which
                    // is destroyed right after AddResources hands it over.
                    PCResourceSet added = Game.Container.Resolve<PCResourceSet.Factory>().Create();
                    added.AddResource(id, Math.Min(change, room));
                    ResourceManager.AddResources(added);
                    IXRANEX.VMScriptableObject.DestroyImmediate(added);
                    // Whatever did not fit is reported rather than added: "+50" with 30 free adds
                    // 30, leaves over at 20, and the printout ends with "20 not added".
                    over = Math.Max(0, change - room);
                }
                else
                {
                    int amount = ResourceManager.GetResourceAmount(id);
                    // -change is the amount to take, so "-7" against a stock of 5 throws "only 5
                    // ... in stock" and leaves the stock unchanged.
                    if (amount < -change)
                    {
                        throw new ArgumentException($"only {amount} {id} in stock");
                    }
                    ResourceManager.TakeResources(id, -change);
                }
            }
            PCResource resource = ResourceManager.GetResource(id);
            // The resource is fetched again after the change, so the amount printed is the stock
            // as it now stands, shown beside its limit.
            Console.WriteLine($"{id}={ResourceManager.GetResourceAmount(id)} (limit {resource.ResourceLimit})" + (over > 0 ? $"; {over} not added: the storage is full" : ""));
        }

        /// <summary>
        /// path &lt;x1&gt; &lt;y1&gt; &lt;x2&gt; &lt;y2&gt;: a citizen's walking path (PCLogisticPath, calculated by
        /// PCPathFinding's A* over the following frames).
        /// </summary>
        private void WalkPath(string[] words)
        {
            // Unlike res, this command does not call RequireGame.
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
            // The destination and the start are given by the tiles' global grid indices, not by
            // world positions.
            PCLogisticPoint destination = Factory.Create<PCLogisticPoint>(state);
            destination.Initialize(new Vector2Int(end.GlobalIndex_X, end.GlobalIndex_Y), null);
            PCLogisticPath path = Factory.Create<PCLogisticPath>(state);
            path.Initialize(new Vector2Int(start.GlobalIndex_X, start.GlobalIndex_Y), destination,
                PCCitizen.AllowedTerrain, modifiers);
            // One frame at a time until the path is calculated, its search reports NotValid, or
            // 600 frames pass; while the search data is still null the comparison is true, so
            // waiting goes on.
            for (int i = 0; i < LogisticsMaxWaitFrames && !path.IsCalculated() && path.GetPathFindingData?.GetState() != VM.Pathfinding.EPathState.NotValid; i++)
            {
                Game.RunFrames(1);
            }
            // PathReport copes with an unfinished search, so a timeout prints the search state
            // instead of failing.
            Console.WriteLine(PathReport(path));
        }

        /// <summary>
        /// road &lt;road&gt; &lt;x1&gt; &lt;y1&gt; [&lt;x2&gt; &lt;y2&gt;]: one piece, or a line found by PCPathFinding.FindAPath
        /// (RoadBuildability); each tile the placement check accepts gets a road blueprint
        /// (CreateNewStructureAtTile), which builders then build.
        /// </summary>
        private void Road(string[] words)
        {
            RequireGame();
            if (words.Length != 4 && words.Length != 6)
            {
                throw new ArgumentException("usage: road <road> <x1> <y1> [<x2> <y2>]");
            }
            // The road archetype is looked up by id; on a miss the error lists every road the
            // logistic manager knows.
            if (!LogisticManager.TryGetLogisticRoad(words[1], out PCLogisticRoad road))
            {
                throw new ArgumentException($"no road '{words[1]}' (known: {string.Join(", ", LogisticManager.GetAllRoads().Keys)})");
            }
            PCTerrainGridTile start = LogisticsTile(words[2], words[3]);
            // With only one coordinate pair given, the single start tile is the whole line.
            List<PCTerrainGridTile> tiles = new List<PCTerrainGridTile> { start };
            if (words.Length == 6)
            {
                PCTerrainGridTile end = LogisticsTile(words[4], words[5]);
                // The search may cross any terrain kind, and RoadBuildability decides which tiles
                // count; its data object is destroyed at once because only the returned nodes are
                // used.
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
                // Tiles that already hold a road structure are skipped silently and counted
                // neither as placed nor as refused, so a line that is all road ends in the error
                // below with an empty refusal list.
                if (tile.Content.GetStructure() is PCStructureInstance structure && structure.GetBuildableArchetype() is PCLogisticRoad)
                {
                    continue;
                }
                // The availability check fills reasons, and LogisticsReasons turns those into the
                // text shown for each refused tile.
                if (!tile.IsAvailableForNewContent(road, checkRegionAvailability: true, isCurrentSelection: true,
                        requiredGroup: road.GetFirstTilesGroup(), selectionStatusCollection: reasons, withWarning: true))
                {
                    refused.Add($"{at} ({LogisticsReasons(reasons)})");
                    continue;
                }
                // A tile counts as placed only when a structure comes back; a null result is
                // dropped without a refusal entry.
                if (Grid.WorldObjectController.CreateNewStructureAtTile(road, tile) != null)
                {
                    placed.Add(at);
                }
            }
            // The command fails only when nothing at all was placed; partial success prints both
            // the placed and the refused tiles.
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
            // The type is saved so that after the demount call the code can tell whether anything
            // changed.
            EStructureType before = structure.StructureType;
            // The call answers whether a cancelled blueprint went at once; one whose delivered materials wait on heaps
            // for the porters goes too, its tile left empty: what the game did is read from the structure.
            Grid.DemountObjectAtTile(tile);
            // Removal counts as failed only if the structure is still undisposed and its type is
            // unchanged.
            if (!structure.WasDisposed() && structure.StructureType == before)
            {
                throw new ArgumentException($"the road at {words[1]},{words[2]} cannot be removed now");
            }
            // A structure now in deconstruction reads as "deconstructing"; every other outcome,
            // disposal included, reads as "blueprint cancelled".
            Console.WriteLine($"{road.GetAssetID()} at {words[1]},{words[2]}: "
                + (structure.IsDuringDeconstruction() ? "deconstructing" : "blueprint cancelled"));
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
            // The heaps belong to the structure's own resource manager, so any structure on the
            // tile can hold them.
            PCResourceHeapManager heaps = structure.GetStructureResourceManager().HeapManager;
            if (words.Length == 5)
            {
                // The same negative-amount test as in res marks an unknown resource id.
                PCResource resource = ResourceManager.GetResourceAmount(words[3]) < 0 ? null : ResourceManager.GetResource(words[3]);
                if (resource == null)
                {
                    throw new ArgumentException($"no resource '{words[3]}' (known: {string.Join(", ", ResourceManager.GetState().ResourceById.Keys)})");
                }
                // The amount must be a positive whole number, and no sign is needed here, unlike
                // res.
                if (!int.TryParse(words[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount <= 0)
                {
                    throw new ArgumentException($"'{words[4]}' is not an amount");
                }
                // Heap capacity is ignored, so the full amount is added whatever the heap can
                // normally hold.
                heaps.AddResourcesToHeap(resource, amount, ignoreHeapCapacity: true);
            }
            // Both forms print every heap on the structure afterwards.
            Console.WriteLine($"heaps at {words[1]},{words[2]}: {HeapsReport(heaps)}");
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
                // The asset is the first one whose Data.ID matches, and the error lists every
                // known id.
                PCResourceDepositSpawnerAsset asset = spawners.SpawnersAssetSet.GetAssets().FirstOrDefault(a => a.Data.ID == words[1]);
                if (asset == null)
                {
                    throw new ArgumentException($"no spawner '{words[1]}' (known: {string.Join(", ", spawners.SpawnersAssetSet.GetAssets().Select(a => a.Data.ID))})");
                }
                PCTerrainGridTile tile = LogisticsTile(words[2], words[3]);
                // The spawner is created at the tile's centre position rather than from the tile
                // itself.
                spawners.GetState().CreateSpawner(asset, tile.CenterPosition);
                // Shrinking words to "spawner x y" makes the listing below report the spawner just
                // created.
                words = new[] { words[0], words[2], words[3] };
            }
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: spawner [<id>] <x> <y>");
            }
            PCTerrainGridTile at = LogisticsTile(words[1], words[2]);
            // Every spawner whose position tile is this tile is listed, so more than one may
            // print.
            List<PCSpawnerInstance> here = spawners.GetState().Spawners.Where(spawner => spawner.PositionTile == at).ToList();
            if (here.Count == 0)
            {
                throw new ArgumentException($"no spawner at {words[1]},{words[2]}");
            }
            foreach (PCSpawnerInstance spawner in here)
            {
                // What a spawner makes is the default building of its deposit; if the data is not
                // deposit-spawner data, this is null.
                IBuildableArchetype spawned = (spawner.ProvideData as PCResourceDepositSpawnerDataInstance)?.ResourceDepositToSpawn?.DefaultBuilding;
                // Distinct keeps a structure that covers several tiles in range from being counted
                // more than once.
                List<PCStructureInstance> deposits = spawner.ProvideTilesInRange.Select(tile => tile.Content.GetStructure())
                    .Where(structure => structure != null && structure.GetBuildableArchetype() == spawned).Distinct().ToList();
                Console.WriteLine($"spawner {spawner.ProvideData.Id} at {words[1]},{words[2]}: {deposits.Count} {spawned?.GetAssetID()} in range"
                    + string.Concat(deposits.Select(structure => $" {structure.CenterTile.GlobalIndex_X},{structure.CenterTile.GlobalIndex_Y}({structure.StructureType})")));
            }
        }

        /// <summary>
        /// gather &lt;x1&gt; &lt;y1&gt; &lt;x2&gt; &lt;y2&gt;: a gathering area (PCDepositGroup.Initialize, as the area tool
        /// marks it; it may merge into a group that already covers it); scavengers of the warehouses
        /// collect its deposits. Refused when the area holds no deposit or the logistic actions are
        /// all in use. gather alone lists every deposit group, gatherers' buildings' ones too.
        /// </summary>
        private void Gather(string[] words)
        {
            RequireGame();
            if (words.Length == 5)
            {
                PCTerrainGridTile first = LogisticsTile(words[1], words[2]);
                PCTerrainGridTile second = LogisticsTile(words[3], words[4]);
                // This only previews which buildings fall between the corners, so an area holding
                // no deposit is refused before any group is created.
                PCDepositGroup.GetSelectedData(first, second, 0, Grid, out List<PCBuildingInstance> selected, out _, false);
                if (selected.Count == 0)
                {
                    throw new ArgumentException($"no deposit to gather between {words[1]},{words[2]} and {words[3]},{words[4]}");
                }
                PCLogisticManagerState state = LogisticManager.GetState();
                // The logistic-action limit is checked before the group is created, and the error
                // shows the maximum.
                if (!state.CanStartNewLogisticAction)
                {
                    throw new ArgumentException($"all {state.MaxLogisticActions} logistic actions are in use");
                }
                // The group is built through the factory and initialized with the same two corners
                // and 0 as in the preview.
                Factory.Create<PCDepositGroup>().Initialize(first, second, 0);
            }
            else if (words.Length != 1)
            {
                throw new ArgumentException("usage: gather [<x1> <y1> <x2> <y2>]");
            }
            // Both forms end by listing all groups, so a new group shows up with its index.
            Console.WriteLine(GroupsReport());
        }

        /// <summary>
        /// gather-off &lt;group&gt; &lt;resource&gt;: PCDepositGroup.SetResourceGathering(resource, false) on a
        /// group that gather lists; a group left with nothing to gather is disposed.
        /// </summary>
        private void GatherOff(string[] words)
        {
            RequireGame();
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: gather-off <group> <resource>");
            }
            // The indices follow the order of Groups, the same order GroupsReport numbers, so an
            // index read from gather's listing picks the same group.
            List<IDepositGroup> groups = Game.Container.Resolve<PCDepositGroupManager>().Groups.ToList();
            // The index must parse, lie inside the list and point at a PCDepositGroup; otherwise
            // the error reports the group count.
            if (!int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                || index < 0 || index >= groups.Count || !(groups[index] is PCDepositGroup group))
            {
                throw new ArgumentException($"no deposit group {words[1]} ({groups.Count} groups)");
            }
            PCDepositGroup.ResourceData data = group.Resources.FirstOrDefault(r => r.Resource.GetId() == words[2]);
            if (data == null)
            {
                throw new ArgumentException($"group {index} holds no {words[2]} (it holds {string.Join(", ", group.Resources.Select(r => r.Resource.GetId()))})");
            }
            group.SetResourceGathering(data.Resource, false);
            // Disposal is checked after the call to tell the user that turning off the last
            // resource removed the group.
            Console.WriteLine(group.WasDisposed() ? $"group {index}: nothing left to gather, group removed; " + GroupsReport() : GroupsReport());
        }

        /// <summary>
        /// derelict &lt;building&gt; &lt;x&gt; &lt;y&gt;: places a derelict as the map's resources block does
        /// (CreateNewStructure with lazy initialization, then LazyInitialization), so its deposit
        /// takes its modules' resources. derelict &lt;x&gt; &lt;y&gt; prints the derelict there.
        /// </summary>
        private void Derelict(string[] words)
        {
            RequireGame();
            if (words.Length == 4)
            {
                PCBuildingManager buildings = Game.Container.Resolve<PCBuildingManager>();
                // The building must exist and be marked derelict; the error lists only the
                // derelict ids.
                if (!buildings.TryGetBuilding(words[1], out PCBuilding building) || !building.IsDerelict)
                {
                    throw new ArgumentException($"no derelict building '{words[1]}' (known: {string.Join(", ", buildings.GetAllBuildings().Values.Where(b => b.IsDerelict).Select(b => b.GetAssetID()))})");
                }
                PCTerrainGridTile tile = LogisticsTile(words[2], words[3]);
                // Availability is checked for the whole building at the tile's centre before
                // anything is created.
                if (!Grid.IsAvailableAreaForNewObject(building, tile.CenterPosition))
                {
                    throw new ArgumentException($"{words[1]} cannot be placed at {words[2]},{words[3]}");
                }
                // The structure is created built at once with lazy initialization, and
                // LazyInitialization then runs straight away on the returned instance.
                Grid.WorldObjectController.CreateNewStructureAtTile(building, tile, instantBuild: true, lazyInitialize: true)
                    .GetStructureInstance().LazyInitialization();
                // As in Spawner, the words shrink to the coordinate form so the report below
                // describes the new derelict.
                words = new[] { words[0], words[2], words[3] };
            }
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: derelict [<building>] <x> <y>");
            }
            Console.WriteLine(DerelictReport(DerelictAt(words[1], words[2]), words[1], words[2]));
        }

        /// <summary>
        /// scavenge &lt;x&gt; &lt;y&gt; [cancel]: PCBuildingDerelictModulesController.RequestScavenge on the derelict
        /// there (or CancelScavenge); its scavengers empty the derelict's deposit and its modules
        /// become Scavenged.
        /// </summary>
        private void Scavenge(string[] words)
        {
            // Only exactly three words, or four ending in the literal "cancel", are accepted.
            if (words.Length != 3 && !(words.Length == 4 && words[3] == "cancel"))
            {
                throw new ArgumentException("usage: scavenge <x> <y> [cancel]");
            }
            PCBuildingDerelictModulesController derelict = DerelictAt(words[1], words[2]);
            if (words.Length == 4)
            {
                if (!derelict.CanCancelScavenge)
                {
                    throw new ArgumentException($"no scavenging to cancel at {words[1]},{words[2]}");
                }
                derelict.CancelScavenge();
            }
            else if (!derelict.CanBeScavenged())
            {
                throw new ArgumentException($"the derelict at {words[1]},{words[2]} cannot be scavenged; " + DerelictReport(derelict, words[1], words[2]));
            }
            else
            {
                derelict.RequestScavenge();
            }
            // Every path that does not throw ends by printing the derelict's state after the
            // change.
            Console.WriteLine(DerelictReport(derelict, words[1], words[2]));
        }

        /// <summary>
        /// approach &lt;x&gt; &lt;y&gt;: PCBuildingDerelictModulesController.ApproachForEvent; an explorer walks
        /// there and the module's event starts.
        /// </summary>
        private void Approach(string[] words)
        {
            if (words.Length != 3)
            {
                throw new ArgumentException("usage: approach <x> <y>");
            }
            PCBuildingDerelictModulesController derelict = DerelictAt(words[1], words[2]);
            // An approach already under way is refused as well as one the derelict does not allow.
            if (derelict.ApproachingEvent || !derelict.CanApproachForEvent())
            {
                throw new ArgumentException($"the derelict at {words[1]},{words[2]} cannot be approached; " + DerelictReport(derelict, words[1], words[2]));
            }
            derelict.ApproachForEvent();
            Console.WriteLine(DerelictReport(derelict, words[1], words[2]));
        }

        /// <summary>
        /// Resolves the derelict controller on a tile; a missing structure, a content that is not a
        /// building, or a null controller all end in the same "no derelict" error.
        /// </summary>
        private PCBuildingDerelictModulesController DerelictAt(string x, string y)
        {
            PCStructureInstance structure = LogisticsTile(x, y).Content.GetStructure();
            PCBuildingDerelictModulesController derelict = (structure?.GetStructureContent() as PCBuildingInstance)?.DerelictModulesController;
            if (derelict == null)
            {
                throw new ArgumentException($"no derelict at {x},{y}");
            }
            return derelict;
        }

        /// <summary>
        /// Builds one line with the derelict's visibility, each module's state, the resources left
        /// in its deposit, its scavenging and approach flags, and the logistic actions used out of
        /// the maximum.
        /// </summary>
        private string DerelictReport(PCBuildingDerelictModulesController derelict, string x, string y)
        {
            // The deposit may be absent, and ResourcesReport then prints "nothing".
            PCResourceDepositInstance deposit = derelict.RelatedBuildingInstance.GetStructureInstance().GetResourceDepositInstance();
            PCLogisticManagerState state = LogisticManager.GetState();
            return $"derelict at {x},{y} ({derelict.RelatedBuildingInstance.GetStructureInstance().Visibility}): modules {string.Join(" ", derelict.DerelictModules.Select(m => $"{m.DataInstance.Asset.Data.ID}={m.CurrentState}"))}, "
                + $"left {ResourcesReport(deposit?.ResourceDepositsCollection)}, scavenging {(derelict.IsAnyModuleDuringScavenging() ? "yes" : "no")}, "
                + $"approaching {(derelict.ApproachingEvent ? "yes" : "no")}, logistic actions {state.CurrentLogisticActions}/{state.MaxLogisticActions}";
        }

        /// <summary>
        /// Lists every deposit group by its position in the list, the index gather-off expects.
        /// </summary>
        private string GroupsReport()
        {
            List<IDepositGroup> groups = Game.Container.Resolve<PCDepositGroupManager>().Groups.ToList();
            if (groups.Count == 0)
            {
                return "deposit groups: none";
            }
            // The kind label is checked in order: a selectable group is "area", else one that
            // allows derelicts is "derelict", else "gatherers".
            return "deposit groups:" + string.Concat(groups.Select((group, index) => $"\n  {index}: {(group.IsSelectable ? "area" : group.IsDerelictsAllowed ? "derelict" : "gatherers")}, "
                + $"{group.DepositInstances.Count} deposits"
                + string.Concat(group.DepositInstances.Select(d => $" {d.GetStructureInstance().CenterTile.GlobalIndex_X},{d.GetStructureInstance().CenterTile.GlobalIndex_Y}({ResourcesReport(d.ResourceDepositsCollection)}{RequestsReport(d)})"))
                + $"; gathering {string.Join(" ", group.Resources.Select(r => $"{r.Resource.GetId()}={(r.Active ? "on" : "off")}"))}"));
        }

        /// <summary>
        /// Request states are counted only for buildings whose active function is scavenging; any
        /// other deposit adds nothing to its entry.
        /// </summary>
        private static string RequestsReport(PCResourceDepositInstance deposit)
        {
            List<PCLogisticRequest> requests = ((deposit.GetStructureInstance().GetStructureContent() as PCBuildingInstance)?.ActiveFunction as PCBuildingFunctionScavenge)?.RequestProvider.Requests.ToList();
            // The counts come grouped by state in order of first appearance, so requests in states
            // A, A, B print as "A=2 B=1".
            return requests == null || requests.Count == 0 ? ""
                : ", requests " + string.Join(" ", requests.GroupBy(r => r.State).Select(g => $"{g.Key}={g.Count()}"));
        }

        /// <summary>
        /// A null set and an empty set both print as "nothing".
        /// </summary>
        private static string ResourcesReport(PCResourceSet resources)
        {
            return resources == null || resources.ValueByResource.Count == 0 ? "nothing"
                : string.Join(" ", resources.ValueByResource.Select(pair => $"{pair.Key.GetId()}={pair.Value}"));
        }

        /// <summary>
        /// Prints each heap's resource and amount, or "none" when the structure has no heaps.
        /// </summary>
        private static string HeapsReport(PCResourceHeapManager heaps)
        {
            return heaps.Heaps.Count == 0 ? "none"
                : string.Join(", ", heaps.Heaps.Select(heap => $"{heap.Resource.GetId()}={heap.HeapAmount}"));
        }

        /// <summary>
        /// The union of all four terrain kinds, so the road line search is not limited by terrain
        /// and buildability is left to the RoadBuildability check.
        /// </summary>
        private const PCDataTilesTuple.EType AnyTerrain = PCDataTilesTuple.EType.AvailableGround | PCDataTilesTuple.EType.UnavailableGround
            | PCDataTilesTuple.EType.ShallowWater | PCDataTilesTuple.EType.DeepWater;

        private static string LogisticsReasons(PCTerrainGridSelectionStatusCollection reasons)
        {
            reasons.StatusListAsOneString();
            // Each status uses its trimmed localised description, or its type and description key
            // when that description is blank.
            List<string> texts = reasons.StatusList
                .Select(status => string.IsNullOrWhiteSpace(status.LocalisedDescription) ? $"{status.Type} {status.DescriptionKey}" : status.LocalisedDescription.Trim())
                .ToList();
            // A generic reason stands in when the check refused the tile without recording any
            // status.
            return texts.Count == 0 ? "the tile is not free for it" : string.Join("; ", texts);
        }

        private static string PathReport(PCLogisticPath path)
        {
            // Tiles are read only from a calculated path; otherwise the report names the state of
            // the search.
            List<PCTerrainGridTile> tiles = path.IsCalculated() ? path.GetPathGridTiles() : null;
            if (tiles == null || tiles.Count == 0)
            {
                return $"no path: the search is {path.GetPathFindingData?.GetState()}";
            }
            // The cost printed is the path's logistic value, followed by every tile on the path in
            // order.
            return $"path: {tiles.Count} tiles, cost {path.GetLogisticValue()}: "
                + string.Join(" ", tiles.Select(tile => $"{tile.GlobalIndex_X},{tile.GlobalIndex_Y}"));
        }

        /// <summary>
        /// The two coordinate words go to TileAt as a two-word array read from index 0, along with
        /// the label "&lt;x&gt; &lt;y&gt;".
        /// </summary>
        private PCTerrainGridTile LogisticsTile(string x, string y) => TileAt(new[] { x, y }, 0, "<x> <y>");
    }
}
