/*
 * Exposes the set of terrain tiles of a cluster and the cluster itself.
 */
using System.Collections.Generic;
using PC.TerrainGrid;

namespace PC
{
	public interface IClusterData
	{
		HashSet<PCTerrainGridTile> Tiles { get; }

		PCCluster GetCluster();
	}
}
