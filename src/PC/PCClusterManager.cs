/*
 * Keeps the map's districts (clusters of terrain tiles), each with its own building, citizen and
 * disease managers, in step with the buildings, walls, platforms and cluster dividers placed and
 * removed on the grid. Initialize and then LateInitialize build one cluster per available region,
 * hand out the existing citizens and subscribe to building and road creation events. Those
 * handlers merge clusters when a connector joins them or a wall goes away, and create clusters for
 * buildings placed outside every cluster; HandleClusterSeparation splits clusters when asked.
 * Cluster shapes come from flood fills over the tile grid whose results are gathered in the shared
 * scratch object CurrentlyCalculatedCluster, which each fill replaces and callers must read before
 * the next fill. The class also composes the epidemic and crime summary texts from the clusters'
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using I2.Loc;
using PC.Citizens;
using PC.Extensions;
using PC.Logistics;
using PC.Notifications;
using PC.TerrainGrid;
using PC.Traits;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using IXRANEX.Algorithm;
using Zenject;

namespace PC
{
	/// <summary>
	/// ScriptableObject asset whose injected managers and serialized prefabs and materials are
	/// shared by all clusters; runtime data lives in the generic state object reached through
	/// GetState and RuntimeState.
	/// </summary>
	[CreateAssetMenu(fileName = "PCClusterManager", menuName = "PC/ClusterManager")]
	public class PCClusterManager : PCManagerWithState<PCClusterManagerState>, IClusterManager
	{
		// Dependencies:
		[Inject] private PCBuildingManager BuildingManager;
		/// <summary>
		/// Raises the road-created events that drive wall and platform handling, and its
		/// WallsAvailableInGame flag decides whether IsWallOnTile can ever report a wall.
		/// </summary>
		[Inject] private PCLogisticManager LogisticManager;
		/// <summary>
		/// Its citizen list is split among the clusters once, when the first active cluster
		/// appears.
		/// </summary>
		[Inject] private PCCitizenManager CitizenManager;
		[Inject] private INotificationManager NotificationManager;
		/// <summary>
		/// Used only by Initialize, to create the stolen-resources set when the state has none.
		/// </summary>
		[Inject] private PCResourceSet.Factory ResourceSetFactory;
		/// <summary>
		/// Supplies the active theft and murder rate traits listed at the end of the crime summary.
		/// </summary>
		[Inject] private PCTraitsManager TraitsManager;

		// Cluster constants:
		public const bool ClusterNeedAtLeastOneBuilding = true;
		public const int  ClusterColorIndexBase         = 45;

		// Localization constants:
		private const string DistrictNameDefaultSuffix           = "Default";
		/// <summary>
		/// Term category whose entries become district names; an entry whose last path segment is
		/// the default suffix becomes the default name instead.
		/// </summary>
		private const string DistrictNameLocalizationCategory    = "DistrictNames";
		/// <summary>
		/// Tile that the flood-fill condition always rejects while it is set;
		/// GetNonClusteredNeighborAreas sets it to a removed wall's tile so fills started beside
		/// that tile cannot pass through it, and clears it again before returning.
		/// </summary>
		[SerializeField] private PCTerrainGridTile TileLockedByWallDeconstruction = null;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStaticFieldsOnGameStart()
		{
		}

		/// <summary>
		/// A new cluster's colour index is ClusterColorsStartIndex plus the running sequence, and
		/// the sequence wraps modulo ClusterColorsCount; with start 10 and count 4, clusters get
		/// 10, 11, 12, 13, then 10 again. ClusterColorsCount must be positive or the modulo in
		/// CreateCluster throws.
		/// </summary>
		[field: SerializeField] public int ClusterColorsStartIndex { get; private set; }
		[field: SerializeField] public int ClusterColorsCount { get; private set; }

		[field: SerializeField] public GameObject VisualWallBetweenTilesPrefab { get; private set; }
		[field: SerializeField] public GameObject VisualWallPointPrefab { get; private set; }
		[field: SerializeField] public Material WallDefaultMaterial { get; private set; }
		[field: SerializeField] public Material WallClusterViewMaterial { get; private set; }
		[field: SerializeField] public Material BuildingWallPointMaterial { get; private set; }
		[field: SerializeField] public Material BuildingWallNeutralMaterial { get; private set; }
		[field: SerializeField] public Material BuildingWallPositiveMaterial { get; private set; }
		[field: SerializeField] public Material BuildingWallNegativeMaterial { get; private set; }
		[field: SerializeField] public Material BuildingWallToRemoveMaterial { get; private set; }

		/// <summary>
		/// Result of the latest flood fill. Each SetNewClusterInitializationData call allocates a
		/// new object here, so references a caller has already stored in a list stay intact when
		/// the next fill starts; ClearCurrentlyCalculatedCluster only drops this reference.
		/// </summary>
		[field: SerializeField] public PCClusterInitializationData CurrentlyCalculatedCluster { get; private set; }

		/// <summary>
		/// Clears the per-session scratch data: the reusable range list, the locked tile and the
		/// pending fill result.
		/// </summary>
		public void Reset()
		{
			ClustersWithTileInRange_TMP = new List<PCCluster>();
			TileLockedByWallDeconstruction = null;
			this.CurrentlyCalculatedCluster = null;
		}
		/// <summary>
		/// State initialization must run first; the stolen-resources set is created only when
		/// missing, so a set the state already holds keeps its contents.
		/// </summary>
		public void Initialize()
		{
			this.GetState().Initialize();

			if (this.GetState().AllStolenResourcesInLast24H == null)
			{
				this.GetState().AllStolenResourcesInLast24H = this.ResourceSetFactory.Create(this.GetState());
			}
		}
		/// <summary>
		/// Order matters: names must be loaded before clusters are created and named, handlers are
		/// bound before any cluster exists, and citizens are distributed only after all region
		/// clusters and their buildings are in place.
		/// </summary>
		public void LateInitialize()
		{
			this.InitializeAvailableDistrictNames();
			this.RebindEvents();
			this.CreateClusters();
			// True when an encampment instance exists; in that case a missing active cluster is
			// expected and no error is logged.
			bool notNewGameGenerationBecauseOfEncampment = this.BuildingManager.GetState().CreatedStructures.EncampmentInstance != null;
			if (!this.InitializeFirstActiveCluster() && !notNewGameGenerationBecauseOfEncampment)
			{
				if (!PCArchTestController.Instance)
				{
					Debug.LogError("PCClusterManager.Initialize: no active cluster!");
				}
			}
			// Only buildings already assigned to a cluster are refreshed, and those without a
			// warehouse state controller are skipped.
			foreach (PCBuildingInstance building in this.BuildingManager.GetState().CreatedStructures.BuildingInstances.Where(b => b.ClusterInfo.Cluster != null))
			{
				if (building.WarehouseStateController == null)
				{
					continue;
				}
				building.WarehouseStateController.RefreshStatus(true);
			}
		}
		/// <summary>
		/// Each term is kept as its full path, while only its last segment is inspected:
		/// "DistrictNames/Default" becomes the default name key and "DistrictNames/Harbor" joins
		/// the available keys. Terms ending in '/' give an empty segment and are ignored.
		/// </summary>
		private void InitializeAvailableDistrictNames()
		{
			foreach (string districtName in LocalizationManager.GetTermsList(DistrictNameLocalizationCategory))
			{
				string districtNameKey = districtName.Split('/').Last();
				if (districtNameKey.IsNullOrEmpty())
				{
					continue;
				}
				if (districtNameKey.IsEqualIgnoringCase(DistrictNameDefaultSuffix))
				{
					this.GetState().DefaultDistrictNameKey = districtName;
				}
				else
				{
					this.GetState().AvailableClusterNameKeys.Add(districtName);
				}
			}
		}
		/// <summary>
		/// Each call adds another subscription without removing earlier ones, so calling it twice
		/// makes OnNewBuilding and OnNewRoad run twice per event.
		/// </summary>
		public void RebindEvents()
		{
			this.BuildingManager.GetState().EventBuildingInstanceCreated += this.OnNewBuilding;
			this.LogisticManager.GetState().EventLogisticRoadCreated += this.OnNewRoad;
		}
		public string GetAvailableDistrictName()
		{
			return this.GetState().GetAvailableClusterName();
		}
		public (string, int) GetAvailableDistrictNameData()
		{
			return this.GetState().GetAvailableClusterNameData();
		}

		/// <summary>
		/// Lazily creates one divider under the runtime state and returns that same divider until
		/// ReleaseNewClustersDivider drops it; SafeIsUnityNull also treats a destroyed Unity object
		/// as missing, so a destroyed divider is replaced.
		/// </summary>
		public PCClustersDivider GetNewClustersDivider()
		{
			if (RuntimeState.NewClustersDivider.SafeIsUnityNull())
			{
				this.RuntimeState.NewClustersDivider = GenericFactory.Create<PCClustersDivider>(RuntimeState);
			}
			return RuntimeState.NewClustersDivider;
		}
		/// <summary>
		/// The wall is created through the factory under the parent divider and then told which two
		/// tiles it separates.
		/// </summary>
		public PCClusterWall CreateClusterWall(PCClustersDivider parent, PCTerrainGridTile leftOrBottomTile, PCTerrainGridTile rightOrTopTile)
		{
			PCClusterWall wall = GenericFactory.Create<PCClusterWall>(parent);
			wall.Initialize(parent, leftOrBottomTile, rightOrTopTile);
			return wall;
		}
		/// <summary>
		/// Requires a current divider. One with no wall segments is destroyed at once; one with
		/// segments is kept and only detached, and in both cases the next GetNewClustersDivider
		/// call creates a fresh divider.
		/// </summary>
		public void ReleaseNewClustersDivider()
		{
			if (RuntimeState.NewClustersDivider.WallSegments.Count <= 0)
			{
				DestroyImmediate(RuntimeState.NewClustersDivider);
			}
			this.RuntimeState.NewClustersDivider = null;
		}
		/// <summary>
		/// Finds the cluster whose range covers the new building, creating one if the building is
		/// allowed to found a cluster, then adds the building and may trigger the first-cluster
		/// activation and the construction log.
		/// </summary>
		private void OnNewBuilding(PCBuildingInstance buildingInstance)
		{
			if (!buildingInstance.CanJoinCluster()) return;

			// The first occupied tile that is not deep water is the building's anchor; a building
			// standing only on deep water is ignored.
			PCTerrainGridTile structureTile = buildingInstance.GetStructureInstance().OccupiedTiles.FirstOrDefault(t => !t.IsDeepWater());
			if (structureTile == null) return;
			PCCluster connectedCluster = this.RuntimeState.Clusters.FirstOrDefault(c => c.IsInRange(structureTile));
			if (connectedCluster == null)
			{
				if (!buildingInstance.CanCreateCluster())
				{
					return;
				}
				// When no cluster lies in the anchor's region, the whole region becomes one
				// cluster; otherwise the region is already divided, so a flood fill from the
				// anchor finds just the walled-off area. Every existing cluster must have at least
				// one tile, because First throws on an empty set.
				if (!this.RuntimeState.Clusters.Any(c => c.Tiles.First().RegionAvailabilityID == structureTile.RegionAvailabilityID))
				{
					connectedCluster = this.CreateClusterByRegion(structureTile.RegionAvailabilityID);
				}
				else
				{
					this.RecalculateClusterTiles(new Vector2Int(structureTile.GlobalIndex_X, structureTile.GlobalIndex_Y));
					connectedCluster = this.CreateCluster(this.CurrentlyCalculatedCluster);
					// Cleared right after use so the next fill cannot pick up this area's data.
					this.ClearCurrentlyCalculatedCluster();
				}
				// The new cluster may now cover buildings that were placed earlier outside any
				// cluster.
				this.TryToAssignNotClusteredBuildings();
			}
			connectedCluster.ClusterBuildingManager.AddBuilding(buildingInstance);
			this.NotifyClusterStateChange();
			// Does nothing after the first activation; before it, this may distribute the citizens
			// now that a cluster exists.
			this.InitializeFirstActiveCluster();

			this.TrySendBuildingConstructedLog(buildingInstance);
		}
		/// <summary>
		/// Posts or extends the "building constructed" log entry. Nothing is logged before the
		/// first cluster is activated, for buildings that cannot create a cluster, or for scavenger
		/// camps.
		/// </summary>
		public void TrySendBuildingConstructedLog(PCBuildingInstance buildingInstance)
		{
			if (!this.GetState().FirstClusterActivated ||
			    !buildingInstance.CanCreateCluster() ||
			    buildingInstance.ActiveFunction.Function.Type == PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp)
			{
				return;
			}
			PCStructureInstance structureInstance = buildingInstance.GetStructureInstance();

			// Initialization:
			PCCitizenWorkforce workforce = buildingInstance.GetPrimaryWorkforce();
			// Counts working plus incoming citizens, or zero without a workforce;
			// buildingWorkerCount keeps this building's own count for its stack entry, while
			// workerCount later grows to the stacked total.
			int workerCount = workforce
				? workforce.WorkingCitizens.Count() + workforce.GetIncomingWorkforceCount() : 0;
			int buildingWorkerCount = workerCount;

			// The reclaim message is chosen when the building has previous-level buildings and the
			// first of them is derelict; otherwise the constructed message is used.
			string notificationEntry = structureInstance != null && structureInstance.BuildingInstance.Building &&
			                           !structureInstance.BuildingInstance.Building.GetPreviousLevelBuildings().IsNullOrEmpty() &&
			                           structureInstance.BuildingInstance.Building.GetPreviousLevelBuildings().FirstOrDefault().IsDerelict
				? LocalizationStaticKeys.LOGS_Log_BuildingReclaim_Main : LocalizationStaticKeys.LOGS_Log_BuildingConstructed_Main;
			PCNotificationLog stackLog = this.NotificationManager.TryGetStackedLogByStructure(
				ENotificationType.BuildingConstructed, structureInstance);
			// Adds the workers of entries already stacked in the log, so the label shows the
			// total: stacked entries with 3 and 2 workers plus a new building with 4 give 9
			// workers, and with two stacked entries the displayed Value is 3.
			workerCount += (stackLog
				? stackLog.StackableEntities.Sum(e => e.SourceData.IntValue) : 0);
			int stacksCountValue = stackLog != null ? stackLog.StackedEntitiesCount + 1 : 1;
			// The workforce label is empty when the building has no workforce and uses the
			// no-workers text when the total is zero.
			Dictionary<string, string> args = new Dictionary<string, string>
			{
				{ "Value", stacksCountValue.ToString() },
				{ "Building", buildingInstance.GetNameKey().GetTranslationFromId() },
				{
					"WorkforceLabel", workforce
						? workerCount == 0 ? LocalizationStaticKeys.LOGS_Log_BuildingConstructed_WorkforceLabel_NoWorkers
							.GetTranslationFromId() : LocalizationStaticKeys.LOGS_Log_BuildingConstructed_WorkforceLabel
							.GetTranslationFromId(new Dictionary<string, string>() { { "WorkersAmount", workerCount.ToString() } })
						: ""
				}
			};

			// Notification:
			if (stackLog)
			{
				// An existing log gains one stacked entry that carries this building's own worker
				// count.
				stackLog.Stack(out PCNotificationStackableEntity stackEntity, notificationEntry, args).SetSource(structureInstance, stackEntity).SetIntValue(buildingWorkerCount, stackEntity);
			}
			else
			{
				// A new low-priority log is created with a first stacked entry; the structure is
				// set as source of both the log and the entry, and workerCount equals the
				// building's own count here because nothing was stacked.
				stackLog = this.NotificationManager.CreateNotificationObject<PCNotificationLog>(notificationEntry, null,
					ENotificationType.BuildingConstructed, args).AsLow().Stack(out PCNotificationStackableEntity stackEntity)
					.SetSource(buildingInstance.GetStructureInstance())
					.SetSource(buildingInstance.GetStructureInstance(), stackEntity).SetIntValue(workerCount, stackEntity);
				this.NotificationManager.SendLog(stackLog);
			}
		}

		/// <summary>
		/// Walls are attached to the cluster covering their tile; connector platforms merge every
		/// cluster they touch. Any other road only leaves the clusters unchanged.
		/// </summary>
		private void OnNewRoad(PCLogisticRoadInstance road)
		{
			// Walls create clusters:
			if (road.IsWall())
			{
				// Subscribing here lets the wall's removal rejoin the clusters it separated.
				road.EventRoadDisposed += this.OnRoadWallDisposed;
				PCTerrainGridTile tile = road.GetStructureInstance().CenterTile;
				// A wall outside every cluster is not attached anywhere; listeners are still
				// notified.
				PCCluster connectedCluster = this.RuntimeState.Clusters.FirstOrDefault(c => c.IsInRange(tile));
				if (connectedCluster)
				{
					connectedCluster.ClusterBuildingManager.AddWall(road);
				}
				this.NotifyClusterStateChange();
				return;
			}
			// Platforms merge clusters:
			if (road.IsPlatform() && road.IsUsedAsAConnector())
			{
				PCTerrainGridTile platformCenterTile = road.GetStructureInstance().CenterTile;
				road.EventRoadDisposed += this.OnPlatformDisposed;
				// Only the four orthogonal neighbours are considered, and one separated from the
				// platform by a cluster wall cannot be connected through it.
				List<PCTerrainGridTile> neighbors = (
					from t in platformCenterTile.GetNeighborTiles(new(-1, 0), new(1, 0), new(0,-1), new(0,1))
					where t != null && !this.IsWallBetweenTiles(platformCenterTile, t)
					select t).ToList();
				// A cluster is joined when any of its edge tiles is one of those neighbours; with
				// zero matches JoinClusters returns null and only the notification runs.
				List<PCCluster> clustersThatNeedToBeJoined =
					(from c in this.RuntimeState.Clusters
					 where c.EdgeTiles.Any(t => neighbors.Contains(t))
					 select c).ToList();
				PCCluster supercluster = this.JoinClusters(clustersThatNeedToBeJoined);
				if (supercluster != null)
				{
					supercluster.ClusterBuildingManager.AddConnector(road);
					// Add all neighbor non-clustered areas to the supercluster:
					this.JoinAreasToCluster(supercluster, this.GetNonClusteredNeighborAreas(platformCenterTile, true));
					supercluster.ClusterCitizenManager.RefreshCitizensAndTryToAccommodate();
				}
				this.NotifyClusterStateChange();
			}
		}
		/// <summary>
		/// The clusters that listed this wall are merged into one, the wall is removed from it, and
		/// unclustered land next to the wall is added.
		/// </summary>
		private void OnRoadWallDisposed(PCLogisticRoadInstance road)
		{
			road.EventRoadDisposed -= this.OnRoadWallDisposed;
			PCTerrainGridTile wallCenterTile = road.GetStructureInstance().CenterTile;

			// Split clusters:
			List<PCCluster> clustersThatNeedToBeSplit =
				(from c in this.RuntimeState.Clusters
				 where c.ClusterBuildingManager.ContainsWall(wallCenterTile)
				 select c).ToList();
			PCCluster supercluster = this.JoinClusters(clustersThatNeedToBeSplit);
			if (supercluster != null)
			{
				supercluster.ClusterBuildingManager.RemoveWall(wallCenterTile);
				// Add all neighbor non-clustered areas to the supercluster:
				this.JoinAreasToCluster(supercluster, this.GetNonClusteredNeighborAreas(wallCenterTile));
				supercluster.ClusterCitizenManager.RefreshCitizensAndTryToAccommodate();
			}
			this.NotifyClusterStateChange();
		}
		/// <summary>
		/// Only removes the connector from the cluster covering the platform tile; no merging or
		/// splitting is done here.
		/// </summary>
		private void OnPlatformDisposed(PCLogisticRoadInstance platform)
		{
			platform.EventRoadDisposed -= this.OnPlatformDisposed;
			PCTerrainGridTile platformCenterTile = platform.GetStructureInstance().CenterTile;

			PCCluster connectedCluster = this.RuntimeState.Clusters.FirstOrDefault(c => c.IsInRange(platformCenterTile));
			if (connectedCluster)
			{
				connectedCluster.ClusterBuildingManager.RemoveConnector(platform);
			}
			this.NotifyClusterStateChange();
		}

		/// <summary>
		/// Registers the divider, watches its disposal and then processes each of its wall segments
		/// as a newly placed wall.
		/// </summary>
		public void ApplyClusterDivider(PCClustersDivider clustersDivider)
		{
			RuntimeState.ClustersDividers.Add(clustersDivider);
			clustersDivider.EventClustersDividerDisposed += this.OnClustersDividerDisposed;
			this.AddWallBetweenTwoTilesList(clustersDivider);
		}
		/// <summary>
		/// Only the list entry is removed; each wall segment is handled by its own disposal event.
		/// </summary>
		private void OnClustersDividerDisposed(PCClustersDivider clustersDivider)
		{
			RuntimeState.ClustersDividers.Remove(clustersDivider);
		}
		private void AddWallBetweenTwoTilesList(PCClustersDivider clustersDivider)
		{
			foreach (PCClusterWall wall in clustersDivider.WallSegments)
			{
				this.OnNewClusterWall(wall);
			}
		}
		/// <summary>
		/// Both sides of the wall are recorded in whichever cluster covers each side tile, so a
		/// wall inside one cluster is added to it twice, once per tile. No split happens here;
		/// callers use HandleClusterSeparation for that.
		/// </summary>
		private void OnNewClusterWall(PCClusterWall wall)
		{
			this.GetState().InvokeEventClusterWallCreated(wall);
			wall.EventClusterWallDisposed += this.OnClusterWallDisposed;
			// Left or bottom tile:
			PCTerrainGridTile tile = wall.LeftOrBottomTile;
			PCCluster connectedCluster = this.RuntimeState.Clusters.FirstOrDefault(c => c.IsInRange(tile));
			if (connectedCluster)
			{
				connectedCluster.ClusterBuildingManager.AddWallBetweenTwoTiles(wall, tile);
			}
			// Right or top tile:
			tile = wall.RightOrTopTile;
			connectedCluster = this.RuntimeState.Clusters.FirstOrDefault(c => c.IsInRange(tile));
			if (connectedCluster)
			{
				connectedCluster.ClusterBuildingManager.AddWallBetweenTwoTiles(wall, tile);
			}
			this.NotifyClusterStateChange();
		}
		/// <summary>
		/// Mirrors OnRoadWallDisposed for walls between two tiles: clusters that held the wall are
		/// merged, it is removed, and unclustered land reachable from its left or bottom tile is
		/// added.
		/// </summary>
		private void OnClusterWallDisposed(PCClusterWall wall)
		{
			this.GetState().InvokeEventClusterWallRemoved(wall);
			wall.EventClusterWallDisposed -= this.OnClusterWallDisposed;
			// Split clusters:
			List<PCCluster> clustersThatNeedToBeSplit =
				(from c in this.RuntimeState.Clusters
				 where c.ClusterBuildingManager.ContainsWallBetweenTwoTiles(wall)
				 select c).ToList();
			PCCluster supercluster = this.JoinClusters(clustersThatNeedToBeSplit);
			if (supercluster != null)
			{
				supercluster.ClusterBuildingManager.RemoveWallBetweenTwoTiles(wall);
				// Add all neighbor non-clustered areas to the supercluster:
				this.JoinAreasToCluster(supercluster, this.GetNonClusteredNeighborAreas(wall.LeftOrBottomTile, true));
				supercluster.ClusterCitizenManager.RefreshCitizensAndTryToAccommodate();
			}
			// The parent divider is disposed once it has no wall segments left.
			if (wall.ParentClustersDivider && wall.ParentClustersDivider.WallSegments.Count <= 0)
			{
				wall.ParentClustersDivider.Dispose();
			}
			this.NotifyClusterStateChange();
		}
		/// <summary>
		/// Flood-fills each unclustered, non-deep-water area adjacent to the tile and returns one
		/// initialization data object per successful fill. With alsoThisTile false, the tile itself
		/// is locked out of every fill.
		/// </summary>
		private List<PCClusterInitializationData> GetNonClusteredNeighborAreas(PCTerrainGridTile tile, bool alsoThisTile = false)
		{
			List<PCClusterInitializationData> result = new List<PCClusterInitializationData>();

			void TryToAddArea(int x, int y)
			{
				// A neighbour is skipped when it is off the grid, deep water, already inside a
				// cluster, or separated from the tile by a wall.
				if (!PCTerrainGridController.Instance.TryGetTile(x, y, out PCTerrainGridTile neighborTile) || neighborTile.IsDeepWater() || this.IsInAnyClusterRange(neighborTile) ||
				    this.CantAddTileToClusterBecauseOfWall(tile, neighborTile))
				{
					return;
				}
				// A successful fill leaves a new scratch object, which is stored directly because
				// the next fill allocates another one.
				if (this.RecalculateClusterTiles(new Vector2Int(x, y)))
				{
					result.Add(this.CurrentlyCalculatedCluster);
				}
			}

			if (alsoThisTile)
			{
				TileLockedByWallDeconstruction = null;
				TryToAddArea(tile.GlobalIndex_X, tile.GlobalIndex_Y);
			}
			else
			{
				TileLockedByWallDeconstruction = tile;
			}
			TryToAddArea(tile.GlobalIndex_X - 1, tile.GlobalIndex_Y);
			TryToAddArea(tile.GlobalIndex_X + 1, tile.GlobalIndex_Y);
			TryToAddArea(tile.GlobalIndex_X, tile.GlobalIndex_Y - 1);
			TryToAddArea(tile.GlobalIndex_X, tile.GlobalIndex_Y + 1);
			// The lock and scratch reference are both cleared so later fills are unaffected; the
			// stored results survive.
			TileLockedByWallDeconstruction = null;
			this.ClearCurrentlyCalculatedCluster();
			return result;
		}

		/// <summary>
		/// Linear scan over every cluster's range test.
		/// </summary>
		public bool IsInAnyClusterRange(PCTerrainGridTile tileToCheck)
		{
			return RuntimeState.Clusters.Any(c => c.IsInRange(tileToCheck));
		}
		/// <summary>
		/// Creates and registers a cluster from precomputed tile data, gives it the next colour,
		/// and names it from its name key.
		/// </summary>
		public PCCluster CreateCluster(PCClusterInitializationData initializationData)
		{
			PCCluster cluster = this.GenericFactory.Create<PCCluster>(this.RuntimeState, "Clusters");
			cluster.Initialize(this.ClusterColorsStartIndex + this.RuntimeState.ClusterColorSequence, initializationData);
			cluster.name = "Cluster_" + cluster.GetClusterNameKeyId();
			// Example with ClusterColorsCount 4: sequence 3 becomes (3 + 1) % 4 = 0, so colours
			// repeat.
			this.RuntimeState.ClusterColorSequence = (this.RuntimeState.ClusterColorSequence + 1) % ClusterColorsCount;
			this.RuntimeState.AddCluster(cluster);

			// Events binding:
			cluster.ClusterCitizenManager.EventIdleCitizenCountChanged -= this.OnIdleCitizenCountChangedEvent;
			cluster.ClusterCitizenManager.EventIdleCitizenCountChanged += this.OnIdleCitizenCountChangedEvent;
			cluster.ClusterCitizenManager.ClusterCrimeManager.EventCitizenInjuredInCluster -= OnCitizenInjuredInClusterEvent;
			cluster.ClusterCitizenManager.ClusterCrimeManager.EventCitizenInjuredInCluster += OnCitizenInjuredInClusterEvent;
			cluster.ClusterBuildingManager.EventBuildingAdded -= this.NotifyClusterBuildingAddedEvent;
			cluster.ClusterBuildingManager.EventBuildingAdded += this.NotifyClusterBuildingAddedEvent;

			return cluster;
		}
		/// <summary>
		/// Runs once per game state. Once an active cluster exists, it marks activation and splits
		/// all citizens among the clusters in proportion to their building counts, rounding down,
		/// with the last cluster taking the remainder.
		/// </summary>
		private PCCluster InitializeFirstActiveCluster()
		{
			if (this.GetState().FirstClusterActivated) return null;
			PCCluster firstCluster = RuntimeState.Clusters.FirstOrDefault(c => c.Active);
			if (!firstCluster) return null;
			this.GetState().FirstClusterActivated = true;
			List<int> countBuildings = new List<int>();
			int countBuildingsCumulative = 0;
			foreach (PCCluster cluster in RuntimeState.Clusters)
			{
				int clusterBuildingsCount = cluster.ClusterBuildingManager.BuildingInstances.Count;
				countBuildings.Add(clusterBuildingsCount);
				countBuildingsCumulative += clusterBuildingsCount;
			}
			int idx = 0;
			for (int i = 0; i < RuntimeState.Clusters.Count; i++)
			{
				// Example: 10 citizens and building counts 3, 1, 1 give 10*3/5 = 6, then 10*1/5 =
				// 2, and the last cluster takes 10 - 8 = 2. The division runs for every cluster,
				// so the total building count must be positive.
				int toAdd = CitizenManager.GetState().Citizens.Count * countBuildings[i] / countBuildingsCumulative;
				
				if (i == RuntimeState.Clusters.Count - 1)
				{
					toAdd = CitizenManager.GetState().Citizens.Count - idx; 
				}
				
				// Each cluster receives the next consecutive slice of the citizen list, with
				// "Move" passed along, so no citizen is given twice.
				RuntimeState.Clusters[i].ClusterCitizenManager.AddCitizens(CitizenManager.GetState().Citizens.GetRange(idx, toAdd), "Move");
				idx += toAdd;
			}
			this.GetState().InvokeFirstClusterActivated();
			return firstCluster;
		}

		/// <summary>
		/// Each injury event counts as one crime incident.
		/// </summary>
		private void OnCitizenInjuredInClusterEvent()
		{
			this.GetState().AddCrimeIncident(1);
		}

		private void OnIdleCitizenCountChangedEvent()
		{
			this.GetState().NotifyIdleCitizenCountChanged();
		}

		/// <summary>
		/// One cluster per available region key, each refreshing its citizens, and then buildings
		/// not yet in any cluster are placed.
		/// </summary>
		private void CreateClusters()
		{
			foreach (KeyValuePair<int, HashSet<int>> regionsWithConnectedRegion in PCTerrainGridController.Instance.TerrainRegionAvailabilityController.AvailableRegions)
			{
				this.CreateClusterByRegion(regionsWithConnectedRegion.Key).ClusterCitizenManager.RefreshCitizens();
			}
			this.TryToAssignNotClusteredBuildings();
		}
		/// <summary>
		/// Buildings whose centre tile lies outside every cluster stay unassigned.
		/// </summary>
		private void TryToAssignNotClusteredBuildings()
		{
			foreach (PCBuildingInstance buildingInstance in this.BuildingManager.GetState().CreatedStructures.BuildingInstances.Where(b => b.ClusterInfo.Cluster == null))
			{
				this.AddBuildingToProperCluster(buildingInstance);
			}
		}
		private PCCluster CreateClusterByRegion(int regionID)
		{
			return this.CreateCluster(this.GetRegionInitializationData(regionID));
		}
		/// <summary>
		/// An unknown region ID logs an error and yields data with an empty tile set rather than
		/// failing.
		/// </summary>
		public PCClusterInitializationData GetRegionInitializationData(int regionID)
		{
			PCClusterInitializationData result = new PCClusterInitializationData();
			if (PCTerrainGridController.Instance.TerrainRegionAvailabilityController.TilesByRegionID.TryGetValue(regionID, out LinkedList<PCTerrainGridTile> tilesInRegion))
			{
				result.Tiles = new HashSet<PCTerrainGridTile>(tilesInRegion);
			}
			else
			{
				Debug.LogError("GetRegionInitializationData failed for regionID: " + regionID);
				result.Tiles = new HashSet<PCTerrainGridTile>();
			}
			return result;
		}
		/// <summary>
		/// A building counts for the area when it may join a cluster and its centre tile is in the
		/// area.
		/// </summary>
		private List<PCBuildingInstance> GetBuildingsInArea(HashSet<PCTerrainGridTile> area)
		{
			return this.BuildingManager.GetState().CreatedStructures.BuildingInstances.Where(b => b.CanJoinCluster() && area.Contains(b.GetStructureInstance().CenterTile)).ToList();
		}
		/// <summary>
		/// Uses the centre tile, unlike OnNewBuilding which anchors on the first non-deep-water
		/// tile, and the first cluster in range wins.
		/// </summary>
		private void AddBuildingToProperCluster(PCBuildingInstance buildingInstance)
		{
			PCTerrainGridTile buildingTile = buildingInstance.GetStructureInstance().CenterTile;
			if (!buildingInstance.CanJoinCluster()) return;
			foreach (PCCluster cluster in this.RuntimeState.Clusters)
			{
				if (!cluster.IsInRange(buildingTile)) continue;
				cluster.ClusterBuildingManager.AddBuilding(buildingInstance);
				return;
			}
		}

		/// <summary>
		/// Returns the live list; use GetClustersCopy when clusters may be created or disposed
		/// during the iteration.
		/// </summary>
		public IEnumerable<PCCluster> GetClusters()
		{
			return RuntimeState.Clusters;
		}
		public List<PCCluster> GetClustersCopy()
		{
			return RuntimeState.Clusters.ToList();
		}

		/// <summary>
		/// Removes the cluster, detaches the three handlers CreateCluster attached, and disposes
		/// it.
		/// </summary>
		public void DisposeCluster(PCCluster cluster)
		{
			this.RuntimeState.RemoveCluster(cluster);
			cluster.ClusterCitizenManager.EventIdleCitizenCountChanged -= this.OnIdleCitizenCountChangedEvent;
			cluster.ClusterCitizenManager.ClusterCrimeManager.EventCitizenInjuredInCluster -= OnCitizenInjuredInClusterEvent;
			cluster.ClusterBuildingManager.EventBuildingAdded -= this.NotifyClusterBuildingAddedEvent;
			cluster.Dispose();
		}
		/// <summary>
		/// Reads the cluster recorded on the tile itself instead of scanning clusters.
		/// </summary>
		public PCCluster GetClusterWithTileInRange(PCTerrainGridTile targetTile)
		{
			return targetTile.GetClusterOnTile();
		}
		/// <summary>
		/// Fills and returns one shared list, so the result is overwritten by the next call and
		/// must be copied to be kept. The range test here is the building manager's, not the
		/// cluster's own IsInRange.
		/// </summary>
		public List<PCCluster> GetClustersWithTileInRange(PCTerrainGridTile targetTile)
		{
			this.ClustersWithTileInRange_TMP.Clear();
			List<PCCluster> clusters = RuntimeState.Clusters;
			int clustersCount = clusters.Count;
			for (int i = 0; i < clustersCount; i++)
			{
				PCCluster cluster = clusters[i];
				if (cluster.ClusterBuildingManager.IsInRange(targetTile))
				{
					ClustersWithTileInRange_TMP.Add(cluster);
				}
			}
			return ClustersWithTileInRange_TMP;
		}

		public void NotifyClusterStateChange()
		{
			this.RuntimeState.NotifyClusterStateChange();
		}

		public void NotifyClusterBuildingAddedEvent(PCBuildingInstance buildingInstance)
		{
			this.RuntimeState.NotifyClusterBuildingAdded(buildingInstance);
		}

		/// <summary>
		/// Prefers the first cluster whose accommodation distributor contains a warehouse, then the
		/// first cluster; returns null when there are none.
		/// </summary>
		public PCCluster GetBestClusterToAccommodate()
		{
			PCCluster selectedCluster = this.GetState().Clusters.FirstOrDefault(c => c.ClusterCitizenManager.AccommodationDistributor.ContainsAnyWarehouse);
			if (!selectedCluster)
			{
				selectedCluster = this.GetState().Clusters.FirstOrDefault();
			}
			return selectedCluster;
		}

		/// <summary>
		/// Zero clusters give null and one is returned unchanged. Otherwise the cluster with the
		/// most buildings survives, the others are merged into it and disposed, and it is rebuilt
		/// from the combined tiles, walls, connectors and wall pairs of all of them.
		/// </summary>
		private PCCluster JoinClusters(List<PCCluster> clusters)
		{
			if (clusters.Count == 0) return null;
			if (clusters.Count == 1) return clusters[0];
			// More than 1 cluster: rebuild the supercluster:
			List<PCCluster> clustersWithTheMostBuildings = clusters.OrderByDescending(c => c.ClusterBuildingManager.BuildingInstances.Count).ToList();
			// Collect all data:
			PCClusterInitializationData newInitializationData = new PCClusterInitializationData();
			void AddClusterData(PCCluster clusterToAdd)
			{
				newInitializationData.Tiles.AddRange(clusterToAdd.Tiles);
				newInitializationData.Walls.AddRange(clusterToAdd.ClusterBuildingManager.Walls);
				newInitializationData.Connectors.AddRange(clusterToAdd.ClusterBuildingManager.Connectors);
				// Walls between tiles are stored by their tile pair, matching the form used in
				// flood-fill results.
				newInitializationData.WallBetweenTwoTilesList.AddRange(clusterToAdd.ClusterBuildingManager.WallBetweenTwoTilesList.Select(wall => wall.OppositeTiles));
			}
			AddClusterData(clustersWithTheMostBuildings[0]);
			for (int i = 1; i < clustersWithTheMostBuildings.Count; i++)
			{
				PCCluster cluster = clustersWithTheMostBuildings[i];
				AddClusterData(cluster);
				clustersWithTheMostBuildings[0].Merge(cluster);
				this.DisposeCluster(cluster);
			}
			clustersWithTheMostBuildings[0].ReinitializeData(newInitializationData);
			return clustersWithTheMostBuildings[0];
		}

		/// <summary>
		/// Rebuilds the cluster from its current data plus the given areas; an empty area list
		/// leaves it untouched.
		/// </summary>
		private void JoinAreasToCluster(PCCluster cluster, List<PCClusterInitializationData> initializationData)
		{
			if (initializationData.Count == 0) return;
			// Build current data:
			PCClusterInitializationData newInitializationData = new PCClusterInitializationData();
			newInitializationData.Tiles.AddRange(cluster.Tiles);
			newInitializationData.Walls.AddRange(cluster.ClusterBuildingManager.Walls);
			newInitializationData.Connectors.AddRange(cluster.ClusterBuildingManager.Connectors);
			newInitializationData.WallBetweenTwoTilesList.AddRange(
				cluster.ClusterBuildingManager.WallBetweenTwoTilesList.Select(wall => wall.OppositeTiles));
			// Join neighbor non-clustered areas data:
			foreach (PCClusterInitializationData clusterInitializationData in initializationData)
			{
				newInitializationData.Tiles.AddRange(clusterInitializationData.Tiles);
				newInitializationData.Walls.AddRange(clusterInitializationData.Walls);
				newInitializationData.Connectors.AddRange(clusterInitializationData.Connectors);
				newInitializationData.WallBetweenTwoTilesList.AddRange(clusterInitializationData.WallBetweenTwoTilesList);
			}
			cluster.ReinitializeData(newInitializationData);
		}

		/// <summary>
		/// Two stages. A cheap bounded fill around each modified tile finds places where the
		/// cluster's nearby tiles may no longer connect; then a full fill from each such tile finds
		/// every separated area that holds buildings, and those areas become the reinitialized
		/// source cluster and new clusters.
		/// </summary>
		public void HandleClusterSeparation(PCCluster sourceCluster, params PCTerrainGridTile[] modificationSourceTiles)
		{
			List<PCClusterInitializationData> newClustersData = new List<PCClusterInitializationData>();
			HashSet<PCTerrainGridTile> totalNeighborTilesFromClusterList = new HashSet<PCTerrainGridTile>();
			// Offsets 0, -1 and 1 on both axes give the nine positions of the 3x3 block centred on
			// the modified tile, the tile itself included.
			int[] neighborOffsets = { 0, -1, 1 };

			// Check small area:
			foreach (PCTerrainGridTile modSourceTile in modificationSourceTiles)
			{
				List<PCTerrainGridTile> neighborTilesFromClusterList = new List<PCTerrainGridTile>();
				foreach (int offsetX in neighborOffsets)
				{
					int x = modSourceTile.GlobalIndex_X + offsetX;
					foreach (int offsetY in neighborOffsets)
					{
						int y = modSourceTile.GlobalIndex_Y + offsetY;
						// Candidates are on the grid, carry no wall structure, are not deep water
						// and currently belong to the source cluster.
						if (PCTerrainGridController.Instance.TryGetTile(x, y, out PCTerrainGridTile neighborTile) && this.IsWallOnTile(neighborTile) == false && !neighborTile.IsDeepWater())
						{
							if (sourceCluster.Tiles.Contains(neighborTile))
							{
								neighborTilesFromClusterList.Add(neighborTile);
							}
						}
					}
				}
				if (this.FastCheckForNewCluster(neighborTilesFromClusterList, modSourceTile))
				{
					totalNeighborTilesFromClusterList.AddRange(neighborTilesFromClusterList);
				}
			}
			if (totalNeighborTilesFromClusterList.Count <= 0) return;

			// Check remaining area:
			bool clusterFullySeparated = false;
			foreach (PCTerrainGridTile nonWallTileFromCluster in totalNeighborTilesFromClusterList)
			{
				// A tile already inside a found area is skipped, so each connected area is filled
				// only once.
				if (newClustersData.Any(c => c.Tiles.Contains(nonWallTileFromCluster))) continue;
				// We need to do flood fill to discover if this tile is connected with any new cluster.
				if (!this.RecalculateClusterTiles(new Vector2Int(nonWallTileFromCluster.GlobalIndex_X, nonWallTileFromCluster.GlobalIndex_Y)))
				{
					Debug.LogError("RecalculateClusterTiles failed around tile " + nonWallTileFromCluster);
					continue;
				}

				// Records the cluster currently noted on the area's first tile.
				this.CurrentlyCalculatedCluster.SourceCluster = this.GetClusterWithTileInRange(this.CurrentlyCalculatedCluster.Tiles.ElementAt(0));
				// The region was not connected with a new cluster, we need to reassign buildings:
				this.CurrentlyCalculatedCluster.BuildingInstances = this.GetBuildingsInArea(this.CurrentlyCalculatedCluster.Tiles);
				// Areas without buildings are dropped, so their tiles end up in none of the new
				// clusters.
				if (this.CurrentlyCalculatedCluster.BuildingInstances.Count == 0) continue;
				if (clusterFullySeparated)
				{
					Debug.LogError("HandleClusterSeparation - There are still some buildings on area to separate!");
				}
				newClustersData.Add(this.CurrentlyCalculatedCluster);
				// The first area holding as many buildings as the source cluster sets the flag;
				// any later area with buildings then logs an error.
				if (this.CurrentlyCalculatedCluster.BuildingInstances.Count == sourceCluster.ClusterBuildingManager.BuildingInstances.Count)
				{
					// This region contains all buildings.
					clusterFullySeparated = true;
				}
				this.CurrentlyCalculatedCluster.ReassignBuildings = true;
			}
			this.ClearCurrentlyCalculatedCluster();
			this.CreateClustersFromInitializationData(newClustersData, sourceCluster);
		}
		/// <summary>
		/// Returns true when a fill started at the first candidate and bounded to testSize tiles
		/// around the modified tile fails to reach all the candidates. Example: source (100, 50)
		/// with testSize 20 searches x 80..120 and y 30..70, clamped to the grid. Areas joined only
		/// outside that box count as unreached, and only cost the full fill of the second stage.
		/// </summary>
		private bool FastCheckForNewCluster(List<PCTerrainGridTile> neighborTilesFromClusterList, PCTerrainGridTile modificationSource, int testSize = 20)
		{
			if (neighborTilesFromClusterList.Count == 0) return false;
			HashSet<PCTerrainGridTile> neighborTilesFromCluster = new HashSet<PCTerrainGridTile>(neighborTilesFromClusterList);

			this.SetNewClusterInitializationData();
			int minX = Mathf.Max(PCTerrainGridController.Instance.GetMinTileIndexX, modificationSource.GlobalIndex_X - testSize);
			int maxX = Mathf.Min(PCTerrainGridController.Instance.GetMaxTileIndexX, modificationSource.GlobalIndex_X + testSize);
			int minY = Mathf.Max(PCTerrainGridController.Instance.GetMinTileIndexY, modificationSource.GlobalIndex_Y - testSize);
			int maxY = Mathf.Min(PCTerrainGridController.Instance.GetMaxTileIndexY, modificationSource.GlobalIndex_Y + testSize);

			// No lazy evaluation, because we have to fill the discovered grid tiles
			bool fillSuccessfully = VMFloodFill.FloodFill(minX, minY, maxX, maxY,
				new Vector2Int(neighborTilesFromClusterList[0].GlobalIndex_X, neighborTilesFromClusterList[0].GlobalIndex_Y),
				(sourcePosition, targetPosition) =>
				{
					// Each reached candidate is removed; once none remain the condition returns
					// false, which stops the fill from spreading further.
					if (!this.RecalculateClusterTilesFillCondition(sourcePosition, targetPosition)) return false;
					neighborTilesFromCluster.Remove(PCTerrainGridController.Instance.UnsafeGetTile(targetPosition.x, targetPosition.y));
					return neighborTilesFromCluster.Count > 0;
				},
				this.RecalculateClusterTilesFillAction);
			// The scratch data was only needed by the fill condition, so it is dropped right away.
			this.ClearCurrentlyCalculatedCluster();
			// Used on a wall (the wall is located in deep water):
			if (neighborTilesFromCluster.Count <= 0 && modificationSource.IsDeepWater() && modificationSource.Content.IsSomeConnectorStructure())
			{
				return fillSuccessfully;
			}
			return neighborTilesFromCluster.Count > 0;
		}

		/// <summary>
		/// Only acts when no cluster was found and the start tile holds a platform structure whose
		/// content is a construction production cycle command. A positive region already found is
		/// kept; otherwise a nearby cluster and region are searched.
		/// </summary>
		public void IfNeededTryFixClosestClusterAndRegion(
			HashSet<PCTerrainGridTile> ignoredTiles, PCTerrainGridTile tileToStartFinding,
			ref PCCluster connectedCluster, ref int connectedRegion)
		{
			// Contruction platforms generations depends on close regions.
			// If cluster was not found but region was, then cluster tile is ignored.
			if (connectedCluster == false && tileToStartFinding.TryGetPlatformStructure(out PCStructureInstance structure)
			    && structure.TryGetContent(out PCStructureContent content) && content is PCConstructionProductionCycleCommand)
			{
				if (connectedRegion > 0)
				{
					return;
				}
				if (connectedCluster)
				{
					connectedRegion = connectedCluster.BaseRegionAvailabilityID;
				}
				else
				{
					this.FindClosestConnectedClusterAndRegion(ignoredTiles, tileToStartFinding, out connectedCluster, out connectedRegion);
				}
			}
		}

		/// <summary>
		/// Region priority: a region found by the search, else the found cluster's base region,
		/// else 0. The cluster is the first element of the found set or null.
		/// </summary>
		public bool FindClosestConnectedClusterAndRegion(
			HashSet<PCTerrainGridTile> ignoredTiles, PCTerrainGridTile tileToStartFinding,
			out PCCluster connectedCluster, out int connectedRegion, int testSize = 4)
		{
			bool found = this.FindClosestConnectedClustersAndRegions(ignoredTiles, tileToStartFinding, out var connectedClusters, out var connectedRegions, testSize);
			connectedCluster = null;
			connectedRegion = 0;
			if (connectedClusters.Count > 0)
			{
				connectedCluster = connectedClusters.First();
			}
			if (connectedRegions.Count > 0)
			{
				connectedRegion = connectedRegions.First();
				return found;
			}
			if (connectedCluster)
			{
				connectedRegion = connectedCluster.BaseRegionAvailabilityID;
			}
			return found;
		}

		/// <summary>
		/// Searches a box of testSize tiles around the start, 9x9 with the default 4, crossing no
		/// cluster walls and entering no ignored tile. It collects clusters and nonzero region IDs
		/// and stops spreading once anything is found; it returns true only when the fill succeeded
		/// and something was found.
		/// </summary>
		public bool FindClosestConnectedClustersAndRegions(
			HashSet<PCTerrainGridTile> ignoredTiles, PCTerrainGridTile tileToStartFinding,
			out HashSet<PCCluster> connectedClusters, out HashSet<int> connectedRegions, int testSize = 4)
		{
			PCTerrainGridController terrainGridController = PCTerrainGridController.Instance;
			int minX = Mathf.Max(terrainGridController.GetMinTileIndexX, tileToStartFinding.GlobalIndex_X - testSize);
			int maxX = Mathf.Min(terrainGridController.GetMaxTileIndexX, tileToStartFinding.GlobalIndex_X + testSize);
			int minY = Mathf.Max(terrainGridController.GetMinTileIndexY, tileToStartFinding.GlobalIndex_Y - testSize);
			int maxY = Mathf.Min(terrainGridController.GetMaxTileIndexY, tileToStartFinding.GlobalIndex_Y + testSize);

			var out_connectedClusters = new HashSet<PCCluster>();
			var out_connectedRegions = new HashSet<int>();
			bool shouldBreakFloodFill = false;
			HashSet<PCTerrainGridTile> checkedTiles = new HashSet<PCTerrainGridTile>();
			if (!ignoredTiles.IsNullOrEmpty())
			{
				// Ignored tiles are treated as already checked, so the fill never enters them.
				checkedTiles.AddRange(ignoredTiles);
			}

			// We need lazy evaluation here, since we want to stop flooding as soon as we find closest
			// cluster/region.
			bool found = VMFloodFill.FloodFill(minX, minY, maxX, maxY,
				new Vector2Int(tileToStartFinding.GlobalIndex_X, tileToStartFinding.GlobalIndex_Y),
				(sourcePosition, targetPosition) =>
				{
					if (shouldBreakFloodFill) return false;
					if (!terrainGridController.TryGetTile(targetPosition.x, targetPosition.y, out PCTerrainGridTile targetTile))
						return false;
					// If there is a wall, we cannot pass and find any cluster.
					if (sourcePosition != targetPosition
					    && terrainGridController.TryGetTile(sourcePosition.x, sourcePosition.y, out PCTerrainGridTile sourceTile)
					    && this.IsWallBetweenTiles(sourceTile, targetTile)) return false;
					if (checkedTiles.Contains(targetTile)) return false;
					PCCluster targetCluster = targetTile.GetClusterOnTile();
					// A tile with region ID 0 passes only when it already lies in a cluster or has
					// a region connector.
					bool isRegionTile = targetTile.RegionAvailabilityID == 0;
					if (isRegionTile && targetCluster == false && !targetTile.HasRegionConnector(false))
					{
						return false;
					}
					if (targetCluster)
					{
						out_connectedClusters.Add(targetCluster);
					}
					if (!isRegionTile)
					{
						out_connectedRegions.Add(targetTile.RegionAvailabilityID);
					}
					return true;
				},
				position =>
				{
					// After a tile is accepted, any find sets the break flag, so every later
					// condition call returns false.
					checkedTiles.Add(PCTerrainGridController.Instance.UnsafeGetTile(position.x, position.y));
					if (out_connectedClusters.Count > 0 || out_connectedRegions.Count > 0)
					{
						shouldBreakFloodFill = true;
					}
				});
			connectedClusters = out_connectedClusters;
			connectedRegions = out_connectedRegions;
			return found && shouldBreakFloodFill;
		}

		/// <summary>
		/// Sorted by building count, largest first. Areas with no building able to create a cluster
		/// leave their buildings without a cluster; the first qualifying area reuses the source
		/// cluster when it still exists, and the rest become new clusters. Example: areas with 5
		/// and 2 buildings give 5 to the source cluster and 2 to a new one.
		/// </summary>
		private void CreateClustersFromInitializationData(List<PCClusterInitializationData> newClustersData, PCCluster sourceCluster)
		{
			if (newClustersData.Count <= 0) return;
			IOrderedEnumerable<PCClusterInitializationData> sortedNewCluster = newClustersData.OrderByDescending(data => data.BuildingInstances.Count);

			List<PCCluster> reinitializedSourceClusters = new List<PCCluster>();
			List<PCCluster> currentDataClusters = new List<PCCluster>();
			foreach (PCClusterInitializationData data in sortedNewCluster)
			{
				if (!data.BuildingInstances.Any(b => b.CanCreateCluster()))
				{
					this.UnsetClusterInBuildings(data.BuildingInstances);
					continue;
				}
				if (sourceCluster.SafeIsUnityNull() == false && reinitializedSourceClusters.Contains(sourceCluster) == false)
				{
					reinitializedSourceClusters.Add(sourceCluster);
					sourceCluster.ReinitializeData(data);
					currentDataClusters.Add(sourceCluster);
				}
				else
				{
					currentDataClusters.Add(this.CreateCluster(data));
				}
			}
			// Forcing reload of citizens if sourceCluster did not get any data:
			foreach (PCCluster createdCluster in currentDataClusters)
			{
				createdCluster.ClusterCitizenManager.SetCitizensBasedOnBuildings();
			}
		}

		private void UnsetClusterInBuildings(List<PCBuildingInstance> buildingInstances)
		{
			foreach (PCBuildingInstance buildingInstance in buildingInstances)
			{
				buildingInstance.ClusterInfo.SetCluster(null);
			}
		}

		/// <summary>
		/// Fills across the whole grid from startPoint. Proposed walls are registered on their
		/// tiles for the fill and removed afterwards, but the resulting CurrentlyCalculatedCluster
		/// is kept for the caller to read and then clear.
		/// </summary>
		public bool RecalculateClusterTiles(Vector2Int startPoint, List<WallBetweenTwoTilesStruct> wallsThatWillBeBetweenTwoTilesList = null)
		{
			this.SetNewClusterInitializationData(wallsThatWillBeBetweenTwoTilesList);

			bool floodFillSuccess = VMFloodFill.ScanLineFloodFill(
				PCTerrainGridController.Instance.GetMinTileIndexX, PCTerrainGridController.Instance.GetMinTileIndexY,
				PCTerrainGridController.Instance.GetMaxTileIndexX, PCTerrainGridController.Instance.GetMaxTileIndexY,
				startPoint, this.RecalculateClusterTilesFillCondition, this.RecalculateClusterTilesFillAction);

			this.ReleaseClusterInitializationData();
			return floodFillSuccess;
		}

		/// <summary>
		/// Box of testSize tiles on each side of startPoint, 9x9 with the default 4; the other
		/// overload clamps it to the grid.
		/// </summary>
		public bool RecalculateAreaClusterTiles(Vector2Int startPoint, List<WallBetweenTwoTilesStruct> wallsThatWillBeBetweenTwoTilesList = null,
			int testSize = 4)
		{
			return RecalculateAreaClusterTiles(startPoint,
				startPoint.x - testSize, startPoint.y - testSize,
				startPoint.x + testSize, startPoint.y + testSize, wallsThatWillBeBetweenTwoTilesList);
		}

		public bool RecalculateAreaClusterTiles(Vector2Int startPoint, int minX, int minY, int maxX, int maxY,
			List<WallBetweenTwoTilesStruct> wallsThatWillBeBetweenTwoTilesList = null, bool checkForBlueprint = false)
		{
			this.SetNewClusterInitializationData(wallsThatWillBeBetweenTwoTilesList);
			// With CheckForBlueprint set, platform blueprints on tiles also count as connectors
			// and platform links during this fill.
			this.CurrentlyCalculatedCluster.CheckForBlueprint = checkForBlueprint;
			bool floodFillSuccess = VMFloodFill.ScanLineFloodFill(
				Mathf.Max(minX, PCTerrainGridController.Instance.GetMinTileIndexX),
				Mathf.Max(minY, PCTerrainGridController.Instance.GetMinTileIndexY),
				Mathf.Min(maxX, PCTerrainGridController.Instance.GetMaxTileIndexX),
				Mathf.Min(maxY, PCTerrainGridController.Instance.GetMaxTileIndexY),
				startPoint, this.RecalculateClusterTilesFillCondition, this.RecalculateClusterTilesFillAction);

			this.ReleaseClusterInitializationData();
			return floodFillSuccess;
		}

		/// <summary>
		/// Decides whether the fill may enter a target tile while recording connectors, walls,
		/// deep-water contact and platform contact in the scratch data. When proposed walls are
		/// active, any deep-water contact cancels all further expansion.
		/// </summary>
		private bool RecalculateClusterTilesFillCondition(Vector2Int sourcePosition, Vector2Int targetPosition)
		{
			PCClusterInitializationData newClusterInitialization = this.CurrentlyCalculatedCluster;
			if (newClusterInitialization.CancelFloodFillWhenDeepWaterReached && newClusterInitialization.IsConnectedWithDeepWater)
			{
				return false;
			}
			PCTerrainGridController terrainGridController = PCTerrainGridController.Instance;

			int sourcePosition_x = sourcePosition.x;
			int sourcePosition_y = sourcePosition.y;
			int targetPosition_x = targetPosition.x;
			int targetPosition_y = targetPosition.y;
			PCTerrainGridTile tile = terrainGridController.UnsafeGetTile(targetPosition_x, targetPosition_y);

			// Wall'd:
			bool CanBeApplied()
			{
				// We need to check source position to prevent leaks in walls.
				if (sourcePosition_x != targetPosition_x || sourcePosition_y != targetPosition_y)
				{
					PCTerrainGridTile sourceTile = terrainGridController.UnsafeGetTile(sourcePosition_x, sourcePosition_y);
					if (this.CantAddTileToClusterBecauseOfWall(sourceTile, tile, true))
					{
						return false;
					}
				}

				// Region ID 0 marks a tile usable only through a connector: a connector tile is
				// recorded and checked further, and any other such tile stops the fill here.
				bool isRegionTile = tile.RegionAvailabilityID == 0;
				bool hasRegionConnector = tile.HasRegionConnector(false)
				                          || (newClusterInitialization.CheckForBlueprint && tile.CheckIsGoodPlatformBlueprint());
				if (isRegionTile)
				{
					if (hasRegionConnector)
					{
						newClusterInitialization.Connectors.Add(tile);
					}
					else
					{
						if (tile.IsDeepWater())
						{
							newClusterInitialization.IsConnectedWithDeepWater = true;
						}
						return false;
					}
				}

				// Deep water is always recorded but passable only in blueprint mode through a
				// connector.
				if (tile.IsDeepWater())
				{
					newClusterInitialization.IsConnectedWithDeepWater = true;
					if (!newClusterInitialization.CheckForBlueprint || !hasRegionConnector)
					{
						return false;
					}
				}

				if (newClusterInitialization.Tiles.Contains(tile))
				{
					return false;
				}

				// A wall structure tile joins the cluster as a border tile and is recorded as a
				// wall, but the fill does not spread beyond it.
				if (this.IsWallOnTile(tile))
				{
					newClusterInitialization.Tiles.Add(tile);
					newClusterInitialization.Walls.Add(tile);
					return false;
				}
				return true;
			}
			bool result = CanBeApplied();

			// Checked for every target, even rejected ones, so a platform at the edge of the area
			// still marks it as connected.
			if (!newClusterInitialization.IsConnectedWithPlatform && tile.Content.IsPlatform)
			{
				if (tile.CheckExistPlatformInAnyCondition() || (newClusterInitialization.CheckForBlueprint && tile.CheckIsGoodPlatformBlueprint()))
				{
					newClusterInitialization.IsConnectedWithPlatform = true;
				}
			}

			// Sometimes the destroyed walls create special tiles that are connecting different places
			// on the map and connect 2 cluster. We need to block that possibility 

			if (tile == this.TileLockedByWallDeconstruction)
			{
				return false;
			}
			return result;
		}

		/// <summary>
		/// Returns false for the same tile or when no fill is in progress. A built wall between the
		/// tiles blocks, and when no built wall is found, proposed walls also block if the current
		/// fill carries any; with updateInitializationData the blocking wall's tile pair is
		/// recorded.
		/// </summary>
		private bool CantAddTileToClusterBecauseOfWall(PCTerrainGridTile sourceTile, PCTerrainGridTile tile, bool updateInitializationData = false)
		{
			if (sourceTile == tile) return false;
			PCClusterInitializationData initData = this.CurrentlyCalculatedCluster;
			if (initData == null) return false;
			// Check walls:
			if (this.TryGetWallBetweenTiles(sourceTile, tile, out var wall))
			{
				if (updateInitializationData)
				{
					initData.WallBetweenTwoTilesList.Add(wall.OppositeTiles);
				}
				return true;
			}
			// Check proposed walls:
			if (initData.WallsThatWillBeBetweenTwoTilesList.IsNullOrEmpty())
			{
				return false;
			}
			if (this.TryGetProposedWallBetweenTiles(sourceTile, tile, out var proposedWall))
			{
				if (updateInitializationData)
				{
					initData.WallBetweenTwoTilesList.Add(proposedWall);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only tileA's registered walls are consulted, and any of them lying between the two tiles
		/// counts.
		/// </summary>
		public bool IsWallBetweenTiles(PCTerrainGridTile tileA, PCTerrainGridTile tileB)
		{
			HashSet<PCClusterWall> walls = tileA.ClusterWalls;
			if (walls.Count == 0)
			{
				return false;
			}
			foreach (PCClusterWall clusterWall in walls)
			{
				if (clusterWall.IsWallBetween(tileA, tileB)) return true;
			}
			return false;
		}

		/// <summary>
		/// Same search as IsWallBetweenTiles, also returning the first matching wall.
		/// </summary>
		public bool TryGetWallBetweenTiles(PCTerrainGridTile tileA, PCTerrainGridTile tileB, out PCClusterWall wall)
		{
			wall = null;
			HashSet<PCClusterWall> walls = tileA.ClusterWalls;
			if (walls.Count == 0)
			{
				return false;
			}
			foreach (PCClusterWall clusterWall in walls)
			{
				if (!clusterWall.IsWallBetween(tileA, tileB)) continue;
				wall = clusterWall;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Searches the proposed walls registered on tileA for this fill; wall is default when none
		/// matches.
		/// </summary>
		public bool TryGetProposedWallBetweenTiles(PCTerrainGridTile tileA, PCTerrainGridTile tileB, out WallBetweenTwoTilesStruct wall)
		{
			wall = default;
			HashSet<WallBetweenTwoTilesStruct> walls = tileA.ProposedClusterWalls;
			if (walls.Count == 0)
			{
				return false;
			}
			foreach (WallBetweenTwoTilesStruct clusterWall in walls)
			{
				if (!clusterWall.IsWallBetween(tileA, tileB)) continue;
				wall = clusterWall;
				return true;
			}
			return false;
		}

		/// <summary>
		/// False whenever walls are unavailable in the game. Otherwise true only for a built, not
		/// disposed structure whose content is a logistic road that reports itself as a wall.
		/// </summary>
		private bool IsWallOnTile(PCTerrainGridTile tile)
		{
			if (!this.LogisticManager.WallsAvailableInGame) return false;
			if (tile.Content.IsStructure && tile.TryGetStructure(out PCStructureInstance structure))
			{
				if (structure._WasDisposed) return false;
				if (structure.IsBuiltStructure() && structure.GetStructureContent() is PCLogisticRoadInstance wallCandidate && wallCandidate != null)
				{
					return wallCandidate.IsWall();
				}
			}
			return false;
		}

		/// <summary>
		/// Adds each tile the fill accepts to the scratch tile set.
		/// </summary>
		private void RecalculateClusterTilesFillAction(Vector2Int position)
		{
			this.CurrentlyCalculatedCluster.Tiles.Add(PCTerrainGridController.Instance.UnsafeGetTile(position.x, position.y));
		}

		/// <summary>
		/// Starts a fresh scratch result. Proposed walls are registered on both of their tiles so
		/// either side finds them, and deep-water contact then cancels the fill;
		/// ReleaseClusterInitializationData must run afterwards to unregister them.
		/// </summary>
		private void SetNewClusterInitializationData(List<WallBetweenTwoTilesStruct> wallsThatWillBeBetweenTwoTilesList = null)
		{
			this.ClearCurrentlyCalculatedCluster();
			this.CurrentlyCalculatedCluster = new PCClusterInitializationData();
			if (!wallsThatWillBeBetweenTwoTilesList.IsNullOrEmpty())
			{
				this.CurrentlyCalculatedCluster.WallsThatWillBeBetweenTwoTilesList = wallsThatWillBeBetweenTwoTilesList;
				foreach (WallBetweenTwoTilesStruct wall in this.CurrentlyCalculatedCluster.WallsThatWillBeBetweenTwoTilesList)
				{
					wall.LeftOrBottomTile.ProposedClusterWalls.Add(wall);
					wall.RightOrTopTile.ProposedClusterWalls.Add(wall);
				}
				this.CurrentlyCalculatedCluster.CancelFloodFillWhenDeepWaterReached = true;
			}
		}
		/// <summary>
		/// Removes the proposed walls registered by SetNewClusterInitializationData, leaving the
		/// scratch result itself in place for the caller.
		/// </summary>
		private void ReleaseClusterInitializationData()
		{
			if (!this.CurrentlyCalculatedCluster.WallsThatWillBeBetweenTwoTilesList.IsNullOrEmpty())
			{
				foreach (WallBetweenTwoTilesStruct wall in this.CurrentlyCalculatedCluster.WallsThatWillBeBetweenTwoTilesList)
				{
					wall.LeftOrBottomTile.ProposedClusterWalls.Remove(wall);
					wall.RightOrTopTile.ProposedClusterWalls.Remove(wall);
				}
			}
		}
		/// <summary>
		/// Drops the scratch reference; results already stored by callers stay valid.
		/// </summary>
		public void ClearCurrentlyCalculatedCluster()
		{
			if (this.CurrentlyCalculatedCluster != null)
			{
				this.CurrentlyCalculatedCluster = null;
			}
		}

		/// <summary>
		/// Example: region IDs 3 and 3 compare the tiles' clusters, while 3 and 5, or 0 and 0, give
		/// false at once. Two tiles of one region that both have no cluster compare null with null
		/// and give true.
		/// </summary>
		public bool AreTilesInSameClusterOrRegion(PCTerrainGridTile tileA, PCTerrainGridTile tileB)
		{
			if (AreAvailableRegionsDifferentOrAtLeastOneIsSeparator(tileA.RegionAvailabilityID, tileB.RegionAvailabilityID))
			{
				return false;
			}
			return this.GetClusterWithTileInRange(tileA) == this.GetClusterWithTileInRange(tileB);
		}
		/// <summary>
		/// The tile must share the cluster's base region, which must be positive, and its recorded
		/// cluster must be this one.
		/// </summary>
		public bool IsTileInCluster(PCTerrainGridTile tile, PCCluster cluster)
		{
			if (AreAvailableRegionsDifferentOrAtLeastOneIsSeparator(tile.RegionAvailabilityID, cluster.BaseRegionAvailabilityID))
			{
				return false;
			}
			return this.GetClusterWithTileInRange(tile) == cluster;
		}
		/// <summary>
		/// Example: (4, 4) gives false, while (4, 7), (0, 4) and (-1, -1) give true.
		/// </summary>
		public bool AreAvailableRegionsDifferentOrAtLeastOneIsSeparator(int regionA, int regionB)
		{
			return regionA != regionB || regionA <= 0 || regionB <= 0;
		}

		public bool IsTileOnAvailableRegion(PCTerrainGridTile tile)
		{
			return tile.HasRegionAvailabilityOrRegionConnector();
		}

		/// <summary>
		/// Empty string when no cluster is contaminated; otherwise each contaminated cluster's
		/// summary is preceded by a blank line.
		/// </summary>
		public string GetOverallEpidemicSummary()
		{
			List<PCCluster> contaminatedClusters = GetClusters().Where(c => c.ClusterDiseaseManager.IsContaminated).ToList();
			if (contaminatedClusters.IsNullOrEmpty())
			{
				return "";
			}
			StringBuilder summaryStringBuilder = new StringBuilder();
			foreach (PCCluster contaminatedCluster in contaminatedClusters)
			{
				summaryStringBuilder.AppendLine("");
				summaryStringBuilder.AppendLine(contaminatedCluster.ClusterDiseaseManager.EpidemicStateSummary());
			}
			return summaryStringBuilder.ToString();
		}

		public List<PCClusterDiseaseManager> GetAllContaminatedClustersWithDiseaseManagers()
		{
			List<PCClusterDiseaseManager> contaminatedClustersWithManagers = new List<PCClusterDiseaseManager>();
			IEnumerable<PCCluster> allClusters = GetClusters();
			for (int i = 0; i < allClusters.Count(); i++)
			{
				PCClusterDiseaseManager clusterDiseaseManager = allClusters.ElementAt(i).ClusterDiseaseManager;
				if (!clusterDiseaseManager.IsContaminated)
				{
					continue;
				}
				contaminatedClustersWithManagers.Add(clusterDiseaseManager);
			}
			return contaminatedClustersWithManagers;
		}

		/// <summary>
		/// Builds three sections: injury and theft totals, districts with active crime, and active
		/// crime traits. A blank line separates the sections that have text.
		/// </summary>
		public string GetCrimeSummary()
		{
			// Each incident's first parameter is its injury count, and these are summed.
			int totalInjuries = this.GetState().CrimeIncidentsDuring24H.Sum(incident => Convert.ToInt32(incident.Parameters[0]));
			PCResourceSet totalStolenResources = this.GetState().AllStolenResourcesInLast24H;
			string summaryString = "";
			if (totalInjuries > 0 || !totalStolenResources.IsEmpty())
			{
				summaryString = LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_CrimeStatisticsHeaderLabel.GetTranslationFromId() + Environment.NewLine;
				if (totalInjuries > 0)
				{
					summaryString += LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_CrimeStatisticsInjuredLabel
						.GetTranslationFromId(new Dictionary<string, string>{ {"Injuries", totalInjuries.ToString()} }) + Environment.NewLine;
				}
				// The remaining-count switch joins items as a spoken list: with three resources it
				// produces "5 A, 3 B and 2 C" followed by the stolen label, since the countdown
				// goes 2, 1, 0.
				int totalStolenResourcesCount = totalStolenResources.ValueByResource.Count;
				if (totalStolenResourcesCount > 0)
				{
					foreach (KeyValuePair<PCResource, int> stolenResource in totalStolenResources.ValueByResource)
					{
						string stolenResourceString = $"{stolenResource.Value} {stolenResource.Key.Asset.TextIconWithName}";
						totalStolenResourcesCount--;
						switch (totalStolenResourcesCount)
						{
							case 0:// last
								summaryString += $"{stolenResourceString} {LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_CrimeStatisticsStolenLabel.GetTranslationFromId()}";
								break;
							case 1:// end
								summaryString += $"{stolenResourceString} {LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_AndLabel.GetTranslationFromId()} ";
								break;
							default:
								summaryString += $"{stolenResourceString}, ";
								break;
						}
					}
				}
			}
			if (!String.IsNullOrEmpty(summaryString))
			{
				summaryString += Environment.NewLine;
				summaryString += Environment.NewLine;
			}

			// Clusters:
			List<PCCluster> crimeFactorClusters = GetClusters().Where(c => c.ClusterCitizenManager.ClusterCrimeManager.CurrentCrimeBracketIndex > 0).ToList();
			if (crimeFactorClusters.IsNullOrEmpty())
			{
				summaryString += LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_CrimeLevelInactiveLabel.GetTranslationFromId();
			}
			else
			{
				string clustersListString = "";
				int crimeFactorClustersCount = crimeFactorClusters.Count;
				foreach (PCCluster cluster in crimeFactorClusters)
				{
					string clusterString = $"<link=\"ClusterInfoButton*{cluster.GetClusterName()}\">{cluster.GetClusterName()}</link> ({cluster.ClusterCitizenManager.ClusterCrimeManager.CurrentCrimeValue})";
					crimeFactorClustersCount--;
					// Same countdown joining as the stolen resources, without a trailing label
					// after the last cluster.
					switch (crimeFactorClustersCount)
					{
						case 0:// last
							clustersListString += $"{clusterString}";
							break;
						case 1:// end
							clustersListString += $"{clusterString} {LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_AndLabel.GetTranslationFromId()} ";
							break;
						default:
							clustersListString += $"{clusterString}, ";
							break;
					}
				}
				summaryString += LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_CrimeLevelActiveLabel
					.GetTranslationFromId(new Dictionary<string, string>{ {"DistrictsWithCrime", clustersListString} });
			}
			if (!String.IsNullOrEmpty(summaryString))
			{
				summaryString += Environment.NewLine;
				summaryString += Environment.NewLine;
			}

			// Traits:
			List<PCTraitInstance> activeTraits = TraitsManager.GetActivatedTraitsByType(PCDataTraitsTuple.EFunctionalType.ModifyTheftsRate, false);
			activeTraits.AddRange(TraitsManager.GetActivatedTraitsByType(PCDataTraitsTuple.EFunctionalType.ModifyMurdersRate, false));
			HashSet<string> crimeTraitsIds = new HashSet<string>();
			foreach (PCTraitInstance trait in activeTraits)
			{
				crimeTraitsIds.Add(trait.Parent ? trait.Trait.ParentTraitID : trait.Trait.GetId());
			}

			int index = 0;
			foreach (string id in crimeTraitsIds)
			{
				// Every trait instance with a matching ID adds its name and description, and a
				// blank line separates groups but none follows the last.
				foreach (PCTraitInstance trait in TraitsManager.GetState().TraitsInstances)
				{
					if (trait.ID != id) continue;
					summaryString += trait.NameKey.GetTranslationFromId() + Environment.NewLine + trait.LocalizedMechDesc;
				}

				index++;
				if (index < crimeTraitsIds.Count)
				{
					summaryString += Environment.NewLine + Environment.NewLine;
				}
			}

			return summaryString;
		}

		/// <summary>
		/// Reused result list for GetClustersWithTileInRange, avoiding a new list per call; Reset
		/// replaces it.
		/// </summary>
		[SerializeField] private List<PCCluster> ClustersWithTileInRange_TMP = new List<PCCluster>();
	}
}
