/*
 * A working zone is set up in three calls, PreInitialize with its structure instance, then
 * Initialize and LateInitialize, and then answers queries for its entry node, tiles, path
 * positions and available or distributed working positions for citizens. Priority is read-only
 * while Priority2 can also be set.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.PathFinding;
using PC.TerrainGrid;
using UnityEngine;

namespace PC.WorkingZones
{
	public interface IWorkingZone
	{
		void PreInitialize(PCStructureInstance structureInstance);
		void Initialize();
		void LateInitialize();
		void RefreshWorkingZone();
		PCStructureInstance GetStructureInstance();
		GraphNode GetEntryNode();
		HashSet<PCTerrainGridTile> GetTiles();
		List<Vector3> GetPathPositions();
		GraphNode GetClosestNodeToPosition(Vector3 position);
		void RemoveWorkingZone(RefreshWorkingZonesData refreshWorkingZonesData, List<Vector3> distributedPositions, bool removeFromNeighbourZones);
		bool TryGetAvailableWorkingPosition(PCCitizen citizen, out Vector3 position);
		bool TryGetDistributedPositionInWorkingZone(PCCitizen citizen, out Vector3 distributedPosition);
		bool IsExpedition();
		bool IsCluster();
		bool ShouldBeDisposed();
		bool IsConnectedToCluster();
		int Priority { get; }
		int Priority2 { get; set; }
	}
}
