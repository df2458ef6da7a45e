/*
 * Holds one placed map square: its asset, its grid size in cells, its terrains and its container
 * of object variants. The terrains are stored flat in MapTerrainsArray and exposed as a 2D table
 * for editing, with a row order that differs from direct lookup by GetMapTerrain. The controller
 * also sets up terrain grouping so that the terrains of a multi-cell square join each other.
 */
using System.Collections.Generic;
using PC.TerrainGrid;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;

namespace PC.LevelGenerator
{
    public class PCMapSquareController : MonoBehaviour
    {
        [Inject, SerializeField] PCTerrainGridManager TerrainGridManager;
        [Inject, SerializeField] PCLevelGeneratorManager LevelGeneratorManager;
        [Inject, SerializeField] PCDefaults Defaults;
        [field: SerializeField] public Transform ObjectsContainer { get; private set; }
        [field: SerializeField] public PCMapSquareObjectsContainer MapSquareObjectsContainer { get; private set; }
        [field: SerializeField] public PCMapSquareAsset MapSquareAsset { get; private set; }
        [field: SerializeField] public Vector2Int Size { get; private set; } = Vector2Int.one;
        /// <summary>
        /// Flat storage of Size.x * Size.y terrains.
        /// </summary>
        [SerializeField] Terrain[] MapTerrainsArray = new Terrain[1];
        [field: SerializeField] public Vector3 FixedPosition { get; private set; } = Vector3.zero;

        /// <summary>
        /// Skips empty slots and terrains without a PCTerrainGridSectionController, so the result
        /// can be shorter than the array.
        /// </summary>
        public List<PCTerrainGridSectionController> GetTerrainGridSections()
        {
            var result = new List<PCTerrainGridSectionController>();
            foreach(var terrain in MapTerrainsArray)
            {
                if (terrain)
                {
                    var section = terrain.GetComponent<PCTerrainGridSectionController>();
                    if (section)
                    {
                        result.Add(section);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The table is indexed [x, y], with y = Size.y - 1 mapped to the first row of the array.
        /// For Size (2,2), table[0,0] reads array index 2 and table[1,1] reads index 1.
        /// </summary>
        public Terrain[,] MapTerrainsTable
        {
            get
            {
                var table = new Terrain[Size.x, Size.y];
                if (MapTerrainsArray == null) MapTerrainsArray = new Terrain[table.Length];
                // On a length mismatch the getter returns an all-null table and leaves the array
                // as it is.
                if (MapTerrainsArray.Length == 0 || MapTerrainsArray.Length != table.Length) return table;

                for (var i = 0; i < Size.y; i++)
                {
                    for (var j = 0; j < Size.x; j++)
                    {
                        table[j, i] = MapTerrainsArray[j + (Size.y - 1 - i) * Size.x];
                    }
                }

                return table;
            }
            // The value must be at least Size.x by Size.y, and MapTerrainsArray must already hold
            // Size.x * Size.y slots, or the write goes out of range.
            set
            {
                for (var i = 0; i < Size.y; i++)
                {
                    for (var j = 0; j < Size.x; j++)
                    {
                        MapTerrainsArray[j + (Size.y - 1 - i) * Size.x] = value[j, i];
                    }
                }
            }
        }

        /// <summary>
        /// True when the stored cell size differs from the asset's Data.Size.
        /// </summary>
        public bool IsWrongSize => MapSquareAsset && Size != MapSquareAsset.Data.Size;

        /// <summary>
        /// Reads index x + y * Size.x, where row y = 0 is the first row of the array. This is not
        /// the flipped order used by MapTerrainsTable. Returns null when the asset has no terrain,
        /// when the index is out of range or when the array length does not match Size.
        /// </summary>
        public Terrain GetMapTerrain(int x, int y)
        {
            if (MapSquareAsset && !MapSquareAsset.ShouldHaveTerrain) return null;

            if (x < 0 || y < 0 || x >= Size.x || y >= Size.y)
            {
                Debug.LogError(name + " GetMapTerrain - index [" + x + "," + y + "] is out of range!");
                return null;
            }

            Terrain result = null;

            if (MapTerrainsArray.Length != Size.x * Size.y)
            {
                Debug.LogError(name + " MapTerrainsArray - has wrong size!");
            }
            else
            {
                var tileCount = Size.x;
                result = MapTerrainsArray[x + y * tileCount];
            }

            return result;
        }

        public void SetDirty()
        {
        }

        public void Deactivate()
        {
            gameObject.SetActive(false);
            if (!MapSquareObjectsContainer) return;

            MapSquareObjectsContainer.DeactivateAllVariants();
        }

        /// <summary>
        /// Terrains with the same groupingID and allowAutoConnect connect to their neighbours. A
        /// multi-cell square gives all its terrains an ID taken from this controller plus the
        /// heightmap resolution, so only the terrains of this square with the same resolution join
        /// up. A single-cell square uses the terrain's own ID and turns auto-connect off, so it
        /// joins nothing.
        /// </summary>
        public void FixTerrainGrouping(Terrain terrain)
        {
            if (MapSquareAsset.Size.x > 1 || MapSquareAsset.Size.y > 1)
            {
                terrain.groupingID = GetInstanceID() + terrain.terrainData.heightmapResolution;
                terrain.allowAutoConnect = true;
            }
            else
            {
                terrain.groupingID = terrain.GetInstanceID();
                terrain.allowAutoConnect = false;
            }
        }
    }
}
