/*
 * Tracks which building instances belong to one cluster, together with the wall tiles, connector
 * tiles and between-tile walls that shape its borders. Buildings join through AddBuilding, whether
 * called directly or by ReassignBuildings and Merge; it subscribes to their disposal, tags them
 * with the cluster, refreshes the cluster's active state and traits, and reports telemetry.
 * OnBuildingDisposed reverses this and disposes the whole cluster once no remaining building can
 * create one. Adding walls or removing connectors counts blocking neighbours around a tile and
 * asks the cluster manager to split the cluster when more than one is found. Initialize must run
 * first because it creates every collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using PC.Citizens;
using PC.Logistics;
using PC.Notifications;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCClusterBuildingManager : VMSerializableScriptableObject
    {
        [Inject]
        PCClusterManager ClusterManager;

        [Inject]
        private PCNotificationManager NotificationManager;

        [Inject]
        private ITimeManager TimeManager;
        
        [Inject]
        private PCTelemetryManager TelemetryManager;

        [field: SerializeField]
        public PCCluster Cluster { get; private set; }

        [field: SerializeField]
        public event Action<PCBuildingInstance> EventBuildingAdded;

        [field: SerializeField]
        [DisplayName("BuildingInstances")]
        public List<PCBuildingInstance> BuildingInstances { get; private set; }

        /// <summary>
        /// Filled only on the manager whose buildings were moved away by Merge, so that Dispose can
        /// still unsubscribe from them; it is left out of JSON.
        /// </summary>
        [SerializeField]
        [JsonIgnore]
        private List<PCBuildingInstance> BuildingsRemovedInMerge;

        /// <summary>
        /// The three tile sets are left out of JSON, so HandleDeserialization recreates any that
        /// come back null.
        /// </summary>
        [JsonIgnore]
        public HashSet<PCTerrainGridTile> Walls { get; private set; }

        [JsonIgnore]
        public HashSet<PCTerrainGridTile> Connectors { get; private set; }
        
        [JsonIgnore]
        public HashSet<PCClusterWall> WallBetweenTwoTilesList { get; private set; }

        /// <summary>
        /// A cached flag that is true when any of the three sets is non-empty; every method that
        /// changes or replaces a set calls RefreshHasAnyWallOrConnector to keep it current.
        /// </summary>
        [field: SerializeField]
        public bool HasAnyWallOrConnector { get; private set; }

        /// <summary>
        /// Replaces every collection, so calling it again drops all existing buildings without
        /// unsubscribing from them or sending telemetry.
        /// </summary>
        public void Initialize(PCCluster cluster)
        {
            Cluster = cluster;

            BuildingInstances = new List<PCBuildingInstance>();
            Walls = new HashSet<PCTerrainGridTile>();
            Connectors = new HashSet<PCTerrainGridTile>();
            WallBetweenTwoTilesList = new HashSet<PCClusterWall>();
        }

        /// <summary>
        /// Stores the caller's set itself rather than a copy, so later changes made through either
        /// reference are shared.
        /// </summary>
        public void SetWalls(HashSet<PCTerrainGridTile> walls)
        {
            Walls = walls;
            RefreshHasAnyWallOrConnector();
        }

        public void SetConnectors(HashSet<PCTerrainGridTile> connectors)
        {
            Connectors = connectors;
            RefreshHasAnyWallOrConnector();
        }

        public void SetWallBetweenTwoTilesList(HashSet<PCClusterWall> wallBetweenTwoTilesList)
        {
            WallBetweenTwoTilesList = wallBetweenTwoTilesList;
            RefreshHasAnyWallOrConnector();
        }

        private void RefreshHasAnyWallOrConnector()
        {
            HasAnyWallOrConnector = Walls.Count > 0 || WallBetweenTwoTilesList.Count > 0 || Connectors.Count > 0;
        }

        private void RefreshTraitsInBuildingInstances(List<PCBuildingInstance> buildingInstances, bool traitActivation)
        {
            Cluster.ClusterTraitsManager.RefreshTraitsInBuildingInstances(buildingInstances, traitActivation);
        }

        private void RefreshTraitsInBuildingInstance(PCBuildingInstance buildingInstance, bool traitActivation)
        {
            RefreshTraitsInBuildingInstances(new List<PCBuildingInstance> { buildingInstance }, traitActivation);
        }

        public bool IsInRange(PCTerrainGridTile tile)
        {
            return Cluster.IsInRange(tile);
        }

        public bool ContainsWall(PCTerrainGridTile wall)
        {
            return Walls.Contains(wall);
        }

        public bool ContainsWallBetweenTwoTiles(PCClusterWall wall)
        {
            return WallBetweenTwoTilesList.Contains(wall);
        }

        public void RemoveWall(PCTerrainGridTile wallPosition)
        {
            Walls.Remove(wallPosition);
            RefreshHasAnyWallOrConnector();
        }

        public void RemoveConnector(PCLogisticRoadInstance connector)
        {
            // A connector is keyed by its structure's centre tile, and that is the tile removed
            // here and checked for a border change.
            var conectorGridPosition = connector.GetStructureInstance().CenterTile;

            // If the tile was not registered, nothing changes and the flag is not refreshed.
            if (!Connectors.Remove(conectorGridPosition))
            {
                return;
            }
            if (CheckForBorderChange(conectorGridPosition))
            {
                ClusterManager.HandleClusterSeparation(Cluster, new[] { conectorGridPosition });
            }

            RefreshHasAnyWallOrConnector();
        }

        public void RemoveWallBetweenTwoTiles(PCClusterWall wall)
        {
            WallBetweenTwoTilesList.Remove(wall);
            RefreshHasAnyWallOrConnector();
        }

        public void AddBuilding(PCBuildingInstance buildingInstance)
        {
            if (BuildingInstances.Contains(buildingInstance))
            {
                return;
            }

            // Sends the new-district notification only for the first non-scavenge-camp
            // constructable building; scavenge camps and non-constructable buildings never trigger
            // it.
            if (!buildingInstance.Building.IsScavengeCamp()
                && buildingInstance.Building.IsConstructable()
                && !BuildingInstances.Any(b => !b.Building.IsScavengeCamp() && b.Building.IsConstructable()))
            {
                var notificationObject = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.NOTIFICATIONS_NewDistrictCreated_Notification, null, ENotificationType.NewCluster,
                    new Dictionary<string, string> { { "DistrictName", Cluster.GetClusterName() } }).AsLow().SetSource(Cluster);
                NotificationManager.SendLog(notificationObject);
            }

            // Each step below relies on the instance already being in the list, so the telemetry
            // count and the refreshed active state include it.
            BuildingInstances.Add(buildingInstance);
            buildingInstance.BuildingDisposedListeners += OnBuildingDisposed;
            buildingInstance.ClusterInfo.SetCluster(Cluster);
            RefreshClusterBuildingStates();
            RefreshTraitsInBuildingInstance(buildingInstance, true);

            CallClusterBuildingCountChangeEventInTelemetry(buildingInstance.Building, 1);

            EventBuildingAdded?.Invoke(buildingInstance);
        }

        public void ReassignBuildings(List<PCBuildingInstance> buildingInstances)
        {
            // Buildings missing from the new list are dropped and their traits deactivated in one
            // batch. AddBuilding then adds only the ones not already held, so buildings present in
            // both lists keep their subscription and are not reported again.
            var buildingInstancesToRemove = BuildingInstances.Except(buildingInstances).ToList();

            foreach (var buildingInstanceToRemove in buildingInstancesToRemove)
            {
                BuildingInstances.Remove(buildingInstanceToRemove);
            }

            RefreshTraitsInBuildingInstances(buildingInstancesToRemove, false);

            foreach (var buildingInstanceToAdd in buildingInstances.Except(BuildingInstances))
            {
                AddBuilding(buildingInstanceToAdd);
            }
            RefreshClusterBuildingStates();
        }

        public int GetBuildingCount(PCBuilding building)
        {
            // Compares building definitions, so every instance of the same building type is
            // counted.
            return BuildingInstances.Count(buildingInstance => buildingInstance.Building == building);
        }

        public int GetHealthCareSlotsCount()
        {
            // Adds up the usage slot count of each health care building; a cluster without any
            // returns 0.
            return BuildingInstances
                .Where(b => b.IsHealthCareBuilding())
                .Sum(b => b.GetUsageSlots().SlotsCount);
        }

        private void RefreshClusterBuildingStates()
        {
            Cluster.RefreshActiveState();
        }

        private void OnBuildingDisposed(PCBuildingInstance buildingInstance)
        {
            // A false result means the instance is no longer tracked here, for example after Merge
            // moved it to another manager, so the event is ignored.
            if (!BuildingInstances.Remove(buildingInstance))
            {
                return;
            }

            // Sent after removal, so the reported number for that building type already excludes
            // it.
            CallClusterBuildingCountChangeEventInTelemetry(buildingInstance.Building, -1);

            RefreshTraitsInBuildingInstance(buildingInstance, false);

            RefreshClusterBuildingStates();

            // The cluster survives while at least one remaining building can create a cluster.
            if (BuildingInstances.Count != 0 && BuildingInstances.Count(b => b.CanCreateCluster()) != 0)
            {
                return;
            }

            // Also keeps the cluster when the disposed building is the existing instance
            // referenced by a construction command in its own structure.
            if (buildingInstance.GetStructureInstance().GetStructureContent() is PCConstructionCommand constructionCommand && constructionCommand.ExistitngInstance is PCBuildingInstance existingInstance && existingInstance == buildingInstance)
            {
                return;
            }

            ClusterManager.DisposeCluster(Cluster);
        }

        public void AddWall(PCLogisticRoadInstance wall)
        {
            var conectorGridPosition = wall.GetStructureInstance().CenterTile;
            // A wall already registered on this tile makes the call a no-op, so no second
            // separation check runs.
            if (!Walls.Add(conectorGridPosition))
            {
                return;
            }

            if (CheckForBorderChange(conectorGridPosition))
            {
                ClusterManager.HandleClusterSeparation(Cluster, new[] { conectorGridPosition });
            }

            RefreshHasAnyWallOrConnector();
        }

        public void AddConnector(PCLogisticRoadInstance connector)
        {
            // Adding a connector never triggers a separation check; only its removal does.
            var conectorGridPosition = connector.GetStructureInstance().CenterTile;
            if (!Connectors.Add(conectorGridPosition))
            {
                return;
            }

            RefreshHasAnyWallOrConnector();
        }
        

        public void AddWallBetweenTwoTiles(PCClusterWall wall, PCTerrainGridTile sourceTile)
        {
            // The separation check runs around sourceTile, because the wall itself lies between
            // two tiles and has no single grid position.
            if (!WallBetweenTwoTilesList.Add(wall))
            {
                return;
            }

            if (CheckForBorderChange(sourceTile))
            {
                ClusterManager.HandleClusterSeparation(Cluster, new[] { sourceTile });
            }

            RefreshHasAnyWallOrConnector();
        }

        /// <summary>
        /// Looks at the eight tiles around the given tile and returns true once two or more of them
        /// block. The early return fires on the third hit, and the final comparison covers exactly
        /// two hits. For example, deep water on the left and a wall on the right give a count of 2,
        /// so the result is true. Tiles on the map edge count missing neighbours as blocking, so
        /// they almost always report a change.
        /// </summary>
        private bool CheckForBorderChange(PCTerrainGridTile tile)
        {
            var obstacleCount = 0;
            for (int x = tile.GlobalIndex_X - 1; x <= tile.GlobalIndex_X + 1; x++)
            {
                for (int y = tile.GlobalIndex_Y - 1; y <= tile.GlobalIndex_Y + 1; y++)
                {
                    if (x == tile.GlobalIndex_X && y == tile.GlobalIndex_Y) continue;

                    if (IsObstacleOrConnector(x, y, tile))
                    {
                        if (obstacleCount > 1)
                        {
                            return true;
                        }

                        obstacleCount++;
                    }
                }
            }

            return obstacleCount > 1;
        }

        private bool IsObstacleOrConnector(int x, int y, PCTerrainGridTile forTile)
        {
            var gridController = PCTerrainGridController.Instance;
            
            // Positions outside the grid count as blocking.
            if (!gridController.TryGetTile(x, y, out var tile)) return true;

            if (tile.IsDeepWater()) return true;
            
            if (Connectors.Contains(tile)) return true;
            if (Walls.Contains(tile)) return true;
            // A neighbour in another cluster or region also blocks, so a tile next to a foreign
            // district counts it toward the total.
            if (!ClusterManager.AreTilesInSameClusterOrRegion(tile, forTile)) return true;

            return false;
        }

        public void Merge(PCClusterBuildingManager clusterBuildingManagerToMerge)
        {
            // AddBuilding subscribes this manager to each incoming building and moves it to this
            // cluster, but the source manager's subscription stays in place.
            foreach (var instance in clusterBuildingManagerToMerge.BuildingInstances)
            {
                AddBuilding(instance);
            }

            // Keeps a copy before clearing so the source manager's Dispose can remove its
            // remaining disposal subscriptions.
            clusterBuildingManagerToMerge.BuildingsRemovedInMerge = new List<PCBuildingInstance>(clusterBuildingManagerToMerge.BuildingInstances);

            clusterBuildingManagerToMerge.BuildingInstances.Clear();
        }

        private void ClearBuildings()
        {
            // Sends negative counts grouped by building type before the list is emptied; an empty
            // list sends nothing.
            if (!BuildingInstances.IsNullOrEmpty())
            {
                SetBuildingsInClusterCountChangeTelemetryEvent(BuildingInstances,false);
            }
            BuildingInstances.Clear();
        }

        public void Dispose()
        {

            // Unsubscribes each remaining building and clears its cluster reference, so later
            // disposals no longer reach this manager.
            foreach (var instance in BuildingInstances)
            {
                instance.BuildingDisposedListeners -= OnBuildingDisposed;
                instance.ClusterInfo.SetCluster(null);
            }

            if (BuildingsRemovedInMerge != null)
            {
                foreach (var instance in BuildingsRemovedInMerge)
                {
                    instance.BuildingDisposedListeners -= OnBuildingDisposed;
                }
                BuildingsRemovedInMerge.Clear();
            }

            // Runs before ClearBuildings, while the buildings are still listed, and tells the
            // cluster state that the tiles in this cluster's range have changed.
            ClusterManager.GetState().NotifyTilesInClusterRangeChanged(Cluster);

            ClearBuildings();
        }

        public int GetOverallPoliceEfficiencyInCluster()
        {
            var policeEfficiency = 0;

            // Only buildings whose active function is a police point contribute; the result is the
            // sum of their current efficiencies and is 0 when there are none.
            foreach (var building in BuildingInstances)
            {
                if (building.ActiveFunction is PCBuildingFunctionPolicePoint policePointFunction)
                {
                    policeEfficiency += policePointFunction.GetPolicePointHandlerModule().CurrentPoliceEfficiency;
                }
            }

            return policeEfficiency;
        }


        public bool HasWarehouse(bool allowEncampment = false)
        {
            // The && binds tighter than ||, so encampments count only when allowEncampment is
            // true, while a resource warehouse always counts.
            return BuildingInstances.Count(b =>
                    b.ActiveFunction is PCBuildingFunctionResourceWarehouse || 
                    allowEncampment && b.ActiveFunction is PCBuildingFunctionEncampment) >
                0;
        }

        public bool HasDislikedBuildingByTribe(PCCitizenTribe tribe)
        {
            // Compares the building mode linked to each active function with the tribe's disliked
            // modes; one match is enough.
            return BuildingInstances.Any(b => tribe.DislikedBuildingModes.Contains(b.ActiveFunction.Function.RelatedBuildingMode));
        }

        private void SetBuildingsInClusterCountChangeTelemetryEvent(IEnumerable<PCBuildingInstance> buildingInstances, bool countRise = true)
        {
            if (!TelemetryManager.HostIsInitialized) return;
            
            // Sends one event per building type. For example, removing three farms and one well
            // gives a change of -3 for farms and -1 for wells.
            buildingInstances.GroupBy(building => building.Building).ToList()
                .ForEach(result => CallClusterBuildingCountChangeEventInTelemetry(result.Key, countRise ? result.Count() : -result.Count()));
        }

        public void CallClusterBuildingCountChangeEventInTelemetry(PCBuilding building, int changeValue)
        {
            if (!TelemetryManager.HostIsInitialized) return;

            // The number field is the current count of that building type in this cluster, so
            // callers must change the list before calling. The event is skipped when the telemetry
            // host is not initialized.
            var eventData = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                building = building.GetId(),
                value = changeValue,
                district = Cluster.GetClusterNameKeyId(),
                number = BuildingInstances
                    .Count(b => b.Building == building),
                tick = TimeManager.CurrentTick
            };

            TelemetryManager.TrySetEvent("cluster_buildingcount_changed", eventData);
        }

        /// <summary>
        /// Only the three tile sets are restored here; BuildingInstances is not recreated if it
        /// comes back null.
        /// </summary>
        protected override void HandleDeserialization(global::System.Runtime.Serialization.StreamingContext context)
        {
            base.HandleDeserialization(context);
            
            if (Walls == null)
            {
                Walls = new HashSet<PCTerrainGridTile>();
            }
            
            if (Connectors == null)
            {
                Connectors = new HashSet<PCTerrainGridTile>();
            }
            
            if (WallBetweenTwoTilesList == null)
            {
                WallBetweenTwoTilesList = new HashSet<PCClusterWall>();
            }
        }
    }
}
