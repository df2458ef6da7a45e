/*
 * A wall segment between two neighbouring terrain tiles, belonging to a clusters divider.
 * Initialize stores the divider and the tile pair, then adds the wall to both tiles' ClusterWalls.
 * Deserialization rebuilds the tile pair and links it again. Dispose undoes this: it leaves the
 * divider and both tiles, raises its event, destroys itself and tells the cluster manager the
 * cluster state changed.
 */
using System;
using PC.TerrainGrid;
using UnityEngine;
using Zenject;
using IXRANEX;

namespace PC
{
    public class PCClusterWall : VMSerializableScriptableObject, IDisposable
    {
        [field: SerializeField] public PCClustersDivider ParentClustersDivider { get; private set; }
        [field: SerializeField] public WallBetweenTwoTilesStruct OppositeTiles { get; private set; }
        public PCTerrainGridTile LeftOrBottomTile => OppositeTiles.LeftOrBottomTile;
        public PCTerrainGridTile RightOrTopTile => OppositeTiles.RightOrTopTile;
        public Vector3 CenterPosition => OppositeTiles.CenterPosition;
        public bool CreatedByPlatform = false;


        [field: SerializeField] public event Action<PCClusterWall> EventClusterWallDisposed;

        [Inject] PCClusterManager ClusterManager;

        public void Initialize(PCClustersDivider parent, PCTerrainGridTile leftOrBottomTile, PCTerrainGridTile rightOrTopTile)
        {
            ParentClustersDivider = parent;
            // The struct is built with this wall as its handle, so the tiles can refer back to it.
            OppositeTiles = new WallBetweenTwoTilesStruct(leftOrBottomTile, rightOrTopTile, this);
            ApplyToTiles();
        }

        private void ApplyToTiles()
        {
            // Each tile is locked on its own while the wall is added to its list.
            lock (LeftOrBottomTile) LeftOrBottomTile.ClusterWalls.Add(this);
            lock (RightOrTopTile) RightOrTopTile.ClusterWalls.Add(this);
        }

        public void Dispose()
        {
            // Uses Unity's object truth test, so a null or destroyed divider is skipped.
            if (ParentClustersDivider)
            {
                ParentClustersDivider.WallSegments.Remove(this);
            }

            LeftOrBottomTile.ClusterWalls.Remove(this);
            RightOrTopTile.ClusterWalls.Remove(this);

            // Raised before DestroyImmediate, so subscribers still receive a live object.
            EventClusterWallDisposed?.Invoke(this);

            DestroyImmediate(this);

            ClusterManager.NotifyClusterStateChange();
        }

        public bool IsHorizontal() => OppositeTiles.IsHorizontal();

        public bool IsVertical() => OppositeTiles.IsVertical();

        public bool IsWallBetween(PCTerrainGridTile tileA, PCTerrainGridTile tileB) => OppositeTiles.IsWallBetween(tileA, tileB);

        /// <summary>
        /// Replaces the struct with a new one built from the same tiles and handle, so whatever the
        /// struct computes when it is built is refreshed.
        /// </summary>
        public void RecalculateCenterPosition() => OppositeTiles = new(OppositeTiles.LeftOrBottomTile, OppositeTiles.RightOrTopTile, OppositeTiles.ClusterWallHandle);

        protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
        {
            base.HandleDeserialization(context);

            // Rebuilds the struct with this instance as its handle and adds the wall to both tiles
            // again, as Initialize does.
            OppositeTiles = new WallBetweenTwoTilesStruct(OppositeTiles.LeftOrBottomTile, OppositeTiles.RightOrTopTile, this);
            ApplyToTiles();
        }
    }
}
