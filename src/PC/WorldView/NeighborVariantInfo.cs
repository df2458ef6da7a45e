/*
 * Describes one neighbor cell for variant selection: whether it exists, its variant type and its
 * tile.
 */
using System;
using PC.TerrainGrid;
using IXRANEX;

namespace PC.WorldView
{
	[Serializable, JsonIgnoreClassSerialization]
	public class NeighborVariantInfo
	{
		public bool Exist;
		public ENeighborVariantType Type;
		public PCTerrainGridTile Tile;

		public NeighborVariantInfo(bool exist, ENeighborVariantType type, PCTerrainGridTile tile)
		{
			Exist = exist;
			Type = type;
			Tile = tile;
		}
	}
}
