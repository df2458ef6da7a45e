/*
 * Stores precalculated per-tile data for one terrain section in a serialized array that Unity
 * saves but hides from the inspector, and exposes it read-only.
 */
using UnityEngine;
using System;
using IXRANEX;

namespace PC.TerrainGrid
{
    [Serializable]
    [JsonIgnoreSerialization]
    public class PCTerrainGridPrecalculatedSectionData
    {
        [SerializeField]
        [HideInInspector]
        private PCTerrainGridPrecalculatedTileData[] _TilesData;
        public PCTerrainGridPrecalculatedTileData[] TilesData
        {
            get { return _TilesData; }
        }

        public void Recalculate(PCTerrainGridSectionController sectionController)
        {

        }
    }
}
