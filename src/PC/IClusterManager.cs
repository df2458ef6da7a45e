/*
 * Creates and disposes clusters, initializes in two stages, finds clusters with a tile in range,
 * and exposes its state.
 */
using System.Collections.Generic;
using PC.TerrainGrid;

namespace PC
{
	public interface IClusterManager
	{
		void Initialize();

		void LateInitialize();

		PCCluster CreateCluster(PCClusterInitializationData initializationData = null);

		void DisposeCluster(PCCluster cluster);

		PCCluster GetClusterWithTileInRange(PCTerrainGridTile targetTile);
		
		List<PCCluster> GetClustersWithTileInRange(PCTerrainGridTile targetTile);

		void NotifyClusterStateChange();

		PCClusterManagerState GetState();
	}
}
