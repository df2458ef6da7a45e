using System;
using System.Linq;
using PC;
using PC.Buildings;
using PC.Logistics;
using PC.TerrainGrid;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The exploring jobs: a flag point that an explorer walks to and reveals the hidden tiles around,
    /// and a radio listening for points of interest, each passed to the call that the game's screens make.
    /// </summary>
    public partial class Commands
    {
        partial void AddExplorationCommands()
        {
            JobCommands["explore"] = ExploreFlag;
            JobCommands["poi"] = PointsOfInterest;
        }

        /// <summary>
        /// explore &lt;x&gt; &lt;y&gt;: a flag point (PCLogisticExplorationPoint, registered with
        /// PCExploreRequestsManager.RegisterProvider); an explorer takes its request in the work phase, walks
        /// there and reveals the hidden tiles in ExplorationRange. Refused when the logistic actions are all in
        /// use, as the flag tool is. explore prints the flags and their requests, and the tiles revealed so far.
        /// </summary>
        private void ExploreFlag(string[] words)
        {
            RequireGame();
            if (words.Length != 1 && words.Length != 3)
            {
                throw new ArgumentException("usage: explore [<x> <y>]");
            }
            PCLogisticManagerState state = LogisticManager.GetState();
            if (words.Length == 3)
            {
                PCTerrainGridTile tile = TileAt(words, 1, "explore [<x> <y>]");
                if (!state.CanStartNewLogisticAction)
                {
                    throw new ArgumentException($"all {state.MaxLogisticActions} logistic actions are in use");
                }
                PCLogisticExplorationPoint point = Factory.Create<PCLogisticExplorationPoint>(state);
                point.Initialize(new Vector2Int(tile.GlobalIndex_X, tile.GlobalIndex_Y));
                Console.WriteLine($"exploration point at {words[1]},{words[2]} (tile {tile.VisibilityController.CurrentVisibility}), "
                    + $"requests {point.RequestProvider.Requests.Count}, logistic actions {state.CurrentLogisticActions}/{state.MaxLogisticActions}");
                return;
            }
            PCExploreRequestsManager explore = Game.Container.Resolve<PCExploreRequestsManager>();
            Console.WriteLine($"exploration points: {explore.GetExplorePoints().Count}"
                + string.Concat(explore.GetExplorePoints().Select(point => $"\n  {point.TilePosIndex.x},{point.TilePosIndex.y}: "
                    + (point.RequestProvider.Requests.Count == 0 ? "explorer at the flag" : string.Join(", ", point.RequestProvider.Requests
                        .Select(request => $"request {request.State}" + (request.Executor ? ", explorer on the way"
                            : explore.GetClosestReceiver(request) is PCLogisticRequestReceiver receiver ? $", base {receiver.name}" : ", no base within reach"))))))
                + $"\nlogistic actions {state.CurrentLogisticActions}/{state.MaxLogisticActions}, revealed tiles {PCTerrainGridTile.TerrainGridManager.GetState().RevealedTiles.Values.Sum(ys => ys.Count)}, "
                + $"day phase {Game.Container.Resolve<PC.Citizens.PCCitizenScheduleManager>().Phase}");
        }

        /// <summary>
        /// poi &lt;x&gt; &lt;y&gt; [&lt;resource&gt;]: the radio at x y listens (RequestReceiving) or broadcasts for a
        /// resource (RequestBroadcastingResource), as the radio panel calls them; when its cycle ends,
        /// FindPointOfInterestAndDiscover picks a point. poi prints the points of interest and which are discovered.
        /// </summary>
        private void PointsOfInterest(string[] words)
        {
            const string usage = "poi [<x> <y> [<resource>]]";
            RequireGame();
            if (words.Length > 4 || words.Length == 2)
            {
                throw new ArgumentException("usage: " + usage);
            }
            PCPointOfInterestManagerState state = Game.Container.Resolve<PCPointOfInterestManager>().GetState();
            if (words.Length == 1)
            {
                Console.WriteLine($"points of interest discovered {state.DiscoveredPointsOfInterestCount}: "
                    + string.Join(", ", state.PointsOfInterestByID.Keys.Select(id => $"{id} {(state.IsPointOfInterestScavenged(id) ? "scavenged" : state.IsPointOfInterestDiscovered(id) ? "discovered" : "unknown")}"))
                    + string.Concat(Game.Container.Resolve<PCBuildingManager>().GetState().CreatedStructures.Structures
                        .Select(structure => structure.GetStructureContent() as PCBuildingInstance)
                        .Where(building => (building?.ActiveFunction as IPCBuildingFunctionModuleTransmissionHandlerProvider)?.TransmissionHandlerModule)
                        .Select(building => RadioReport(building, (building.ActiveFunction as IPCBuildingFunctionModuleTransmissionHandlerProvider).TransmissionHandlerModule))
                        .Select(line => "\n  " + line)));
                return;
            }
            PCBuildingInstance building = BuildingAt(words, 1, usage);
            PCBuildingFunctionModuleTransmissionHandler radio = (building.ActiveFunction as IPCBuildingFunctionModuleTransmissionHandlerProvider)?.TransmissionHandlerModule
                ?? throw new ArgumentException($"{building.GetAssetID()} at {words[1]},{words[2]} has no radio");
            if (!radio.IsReadyForSearchRequest)
            {
                throw new ArgumentException($"the radio at {words[1]},{words[2]} is already searching ({radio.CurrentTransmissionStatus})");
            }
            PCResource resource = null;
            if (words.Length == 4 && !ResourceManager.GetState().ResourceById.TryGetValue(words[3], out resource))
            {
                throw new ArgumentException($"no resource '{words[3]}'");
            }
            int cost = resource ? radio.GetBroadCastingBatteryCost(resource, false, null) : radio.GetReceivingBatteriesCost;
            if (!radio.HasBatteries(cost))
            {
                throw new ArgumentException($"not enough batteries: {cost} {ResourceManager.RadioBatteryResourceAsset.Data.ID} needed, "
                    + $"{ResourceManager.GetResourceAmount(ResourceManager.RadioBatteryResourceAsset.Data.ID)} in stock");
            }
            if (resource)
            {
                radio.RequestBroadcastingResource(resource);
            }
            else
            {
                radio.RequestReceiving();
            }
            Console.WriteLine(RadioReport(building, radio) + $", discovered {state.DiscoveredPointsOfInterestCount}");
        }

        /// <summary>
        /// A radio's search and the last point of interest it found, with the derelict that holds it.
        /// </summary>
        private static string RadioReport(PCBuildingInstance building, PCBuildingFunctionModuleTransmissionHandler radio)
        {
            PCPointOfInterestInstance point = radio.LastPointOfInterest;
            PCStructureInstance derelict = point ? point.RelatedDerelictModule.RelatedStructureInstance : null;
            return $"radio at {building.GetStructureInstance().CenterTile.GlobalIndex_X},{building.GetStructureInstance().CenterTile.GlobalIndex_Y}: {(radio.IsSearching ? "searching" : "idle")} ({radio.CurrentTransmissionStatus}), "
                + (point ? $"last point {point.Data.GetId()} {point.CurrentState} on {derelict.GetAssetID()} at {derelict.CenterTile.GlobalIndex_X},{derelict.CenterTile.GlobalIndex_Y} "
                    + $"(module {point.RelatedDerelictModule.CurrentState})" : "last point none");
        }
    }
}
