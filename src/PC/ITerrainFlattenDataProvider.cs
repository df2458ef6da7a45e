/*
 * Initialized with the terrain and structure grid managers, then returns flatten data for a
 * position, an area's bounds or a terrain tile.
 */
using PC.StructureGrid;
using PC.TerrainGrid;
using UnityEngine;

namespace PC
{
	public interface ITerrainFlattenDataProvider
	{
		void Initialize(PCTerrainManager terrainManager, PCStructureGridManager structureGridManager);

		FlattenTerrainData GetFlattenTerrainData(Vector3 position);

		FlattenTerrainData GetFlattenTerrainData(Bounds areaBounds);

		FlattenTerrainData GetFlattenTerrainData(PCTerrainGridTile terrainTile);
	}
}
