/*
 * Represents one logistic point on the terrain grid, tying a tile index to its grid tile and, when
 * given, to the structure standing on it.
 */
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Logistics
{
    public class PCLogisticPoint : PCAbstractLogisticPoint<PCLogisticPoint, PCLogisticPath, PCPathFindingData, PCAStarNode>, ILogisticPointTile
    {
        [InjectOptional]
        private LazyInject<PCTerrainGridController> GridController;

        [field: SerializeField]
        public PCTerrainGridTile Tile { get; private set; }

        public PCStructureInstance StructureInstance;
        public string StructureInstanceNameKey;

        public void Initialize(Vector2Int tilePosIndex, PCStructureInstance structure)
        {
            base.Initialize(tilePosIndex);
            // GridController is an optional lazy injection, so it must be bound before Initialize,
            // which looks up the tile by its x and y index.
            Tile = GridController.Value.GetTile(TilePosIndex.x, TilePosIndex.y);
            StructureInstance = structure;

            if (StructureInstance)
            {
                // The name key is cached only when a structure is given.
                StructureInstanceNameKey = StructureInstance.GetNameKey();
            }
        }
        
        /// <summary>
        /// A point at index (4, 7) prints as [4:7].
        /// </summary>
        public override string ToString() => "[" + TilePosIndex.x + ":" + TilePosIndex.y + "]";

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Tile and structure references are dropped only on an internal destroy; the grid
            // controller reference is dropped always.
            if (InternalDestroy)
            {
                Tile = null;
                StructureInstance = null;
            }

            GridController = null;
        }
    }
}
