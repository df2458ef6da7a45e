using System;
using UnityEngine;

namespace PC.TerrainGrid
{
    /// <summary>
    /// Baked data of one tile; a section stores them row by row, at index x + tilesCountX * y.
    /// </summary>
    [Serializable]
    public struct PCTerrainGridPrecalculatedTileData
    {
        /// <summary>
        /// Ground height of the tile.
        /// </summary>
        public float H;

        /// <summary>
        /// Ground normal of the tile.
        /// </summary>
        public Vector3 N;

        /// <summary>
        /// Index of the tile's definition among the tiles definitions assets.
        /// </summary>
        public int D;
    }
}
