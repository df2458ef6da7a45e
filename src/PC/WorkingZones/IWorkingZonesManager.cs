/*
 * Central registry of working zones, clusters and expeditions, and the place working zones
 * register for scene initialization through ISceneInitializator. It is initialized with the
 * path-finding manager and then finds nodes, working positions and entry positions for citizens,
 * exposes the queue, city flow and leisure handlers, refreshes zones and disposes invalid clusters
 * and expeditions.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.PathFinding;
using PC.StructureGrid;
using PC.TerrainGrid;
using UnityEngine;

namespace PC.WorkingZones
{
	public interface IWorkingZonesManager : ISceneInitializator
	{
		void Initialize(PCPathFindingManager pathFindingManager);

		GraphNode GetClosestNodeToPosition(Vector3 position);

		bool TryGetNewWorkingPositionForLocationTag(ELocationSearchTag locationTag, PCCitizen citizen, out Vector3 resultPosition, out ELocationSearchTag currentLocationTag);

		void TryShiftActiveGroup(List<PCCitizen> citizens);

		PCWorkingZonesQueueHandler GetWorkingZonesQueueHandler();

		PCWorkingZonesCityFlowHandler GetWorkingZonesCityFlowHandler();

		PCWorkingZonesLeisureHandler GetWorkingZonesJoyHandler();

		HashSet<PCTerrainGridTile> GetWorkingZonesTiles();

		PCTerrainGridTile GetTileWithStructureAtPosition(Vector3 position);

		bool TryGetStructureInstanceOfWorkingZoneType(ELocationSearchTag locationSearchTag, Vector3 position, out PCStructureInstance structureInstance);

		bool TryGetEntryPositionToWorkingZone(Vector3 position, out Vector3 entryPosition);

		void InvokeOnStructuresChangedEvent();

		void ShiftWorkingZoneExpiration(int currentConstructionId);

		bool IsInProgress();

		bool TryRefreshWorkingZones(RefreshWorkingZonesData refreshWorkingZonesData);

		/// <summary>
		/// Clusters, in-progress clusters and expeditions each register and unregister in pairs.
		/// </summary>
		void RegisterCluster(PCCluster cluster);

		void UnregisterCluster(PCCluster cluster);

		void RegisterExpedition(PCExpedition expedition);

		void UnregisterExpedition(PCExpedition expedition);

		void RegisterClusterInProgress(PCCluster cluster);

		void UnregisterClusterInProgress(PCCluster cluster);

		/// <summary>
		/// The Find methods fill a list the caller supplies instead of returning a new one.
		/// </summary>
		void FindAllExpeditionsInRange(PCCluster cluster, List<PCExpedition> resultList);

		void FindAllClustersInRange(PCCluster cluster, List<PCCluster> resultList);

		void FindAllClustersInRange(PCExpedition expedition, List<PCCluster> resultList);

		HashSet<PCExpedition> AllRegisteredExpeditions();

		HashSet<PCCluster> AllRegisteredClusters();

		void DisposeInvalidExpeditions();

		void DisposeInvalidClusters();

		/// <summary>
		/// BeginExpirationTimeShift and EndExpirationTimeShift are a bracketing pair.
		/// </summary>
		void BeginExpirationTimeShift();

		void EndExpirationTimeShift();
	}
}
