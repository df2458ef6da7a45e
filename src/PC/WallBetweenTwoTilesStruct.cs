/*
 * Represents one wall between two grid tiles as a value keyed by its pair of tiles. The
 * constructor always stores the pair in a fixed order: the lower X first when both share a row,
 * otherwise the lower Y first. Because of this, equality, hashing and HashSet lookups treat a wall
 * built from A,B the same as one built from B,A. It also places the wall's centre, raising it to a
 * platform tile's height where needed, and lazily computes the wall's two end points in the XZ
 * plane.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.TerrainGrid;
using UnityEngine;

namespace PC
{
	public struct WallBetweenTwoTilesStruct : IEquatable<WallBetweenTwoTilesStruct>
	{
		[SerializeField] private PCTerrainGridTile leftOrBottomTile;
		[SerializeField] private PCTerrainGridTile rightOrTopTile;
		[SerializeField] private Vector3 centerPosition;
		[SerializeField] private PCClusterWall clusterWallHandle;

		/// <summary>
		/// Lazy cache for GetWallEndsPositions; it is not serialized and is rebuilt on demand.
		/// Since this is a struct, a copy made before the first call gets its own cache.
		/// </summary>
		[JsonIgnore] private List<Vector2> WallEndsPositions;

		public PCTerrainGridTile LeftOrBottomTile
		{
			get => leftOrBottomTile;
			private set => leftOrBottomTile = value;
		}

		public PCTerrainGridTile RightOrTopTile
		{
			get => rightOrTopTile;
			private set => rightOrTopTile = value;
		}

		public Vector3 CenterPosition
		{
			get => centerPosition;
			private set => centerPosition = value;
		}

		public PCClusterWall ClusterWallHandle
		{
			get => clusterWallHandle;
			private set => clusterWallHandle = value;
		}

		public WallBetweenTwoTilesStruct(PCTerrainGridTile tileA, PCTerrainGridTile tileB,
			PCClusterWall clusterWallHandle = null)
		{
			this = default;
			ClusterWallHandle = clusterWallHandle;
			WallEndsPositions = null;

			var aPos = tileA.CenterPosition;
			var bPos = tileB.CenterPosition;
			var cPos = (aPos + bPos) * 0.5f;
			// Raises the centre to a platform tile's height so the wall is not sunk below it, e.g.
			// platform A at y=2 and B at y=0 gives a midpoint y of 1, so the centre y becomes 2.
			if (tileA.Content.IsSomePlatformStructure() && cPos.y < aPos.y)
			{
				CenterPosition = new Vector3(cPos.x, aPos.y, cPos.z);
			}
			else if (tileB.Content.IsSomePlatformStructure() && cPos.y < bPos.y)
			{
				CenterPosition = new Vector3(cPos.x, bPos.y, cPos.z);
			}
			else
			{
				CenterPosition = new Vector3(cPos.x, cPos.y, cPos.z);
			}

			// Identical tiles are logged and stored as given, with no ordering applied.
			if (tileA == tileB)
			{
				Debug.LogError("WallBetweenTwoTilesStruct same tiles!");
				LeftOrBottomTile = tileA;
				RightOrTopTile = tileB;
				return;
			}

			// Ordering rule: within a row the lower X becomes LeftOrBottom; across rows the lower
			// Y does, so equality can compare the fields directly.
			if (tileA.GlobalIndex_Y == tileB.GlobalIndex_Y)
			{
				if (tileA.GlobalIndex_X < tileB.GlobalIndex_X)
				{
					LeftOrBottomTile = tileA;
					RightOrTopTile = tileB;
				}
				else
				{
					LeftOrBottomTile = tileB;
					RightOrTopTile = tileA;
				}
			}
			else
			{
				if (tileA.GlobalIndex_Y < tileB.GlobalIndex_Y)
				{
					LeftOrBottomTile = tileA;
					RightOrTopTile = tileB;
				}
				else
				{
					LeftOrBottomTile = tileB;
					RightOrTopTile = tileA;
				}
			}
		}

		public void SetClusterWallHandle(PCClusterWall clusterWall)
		{
			// Reassigning the same handle does nothing; replacing a non-null handle logs an error
			// but still overwrites it.
			if (ClusterWallHandle != clusterWall)
			{
				if (ClusterWallHandle != null)
				{
					Debug.LogError("SetClusterWallHandle when already exist one. We shouldn't be here!");
				}

				ClusterWallHandle = clusterWall;
			}
		}

		public List<Vector2> GetWallEndsPositions()
		{
			if (WallEndsPositions != null)
				return WallEndsPositions;

			WallEndsPositions = new List<Vector2>();
			var pos = (LeftOrBottomTile.CenterPosition + RightOrTopTile.CenterPosition) * 0.5f;
			var vec = pos - LeftOrBottomTile.CenterPosition;
			// Half the distance between the tile centres along the larger of the X and Z offsets,
			// e.g. centres (0,0,0) and (2,0,0) give a midpoint of (1,0,0) and a depth of 1.
			var wallDepth = Mathf.Max(vec.x, vec.z);
			// A horizontal wall (tiles in one row) runs along Z, so its ends lie above and below
			// the midpoint in Z; the example gives (1,1) and (1,-1).
			if (IsHorizontal())
			{
				WallEndsPositions.Add(new Vector2(pos.x, pos.z + wallDepth));
				WallEndsPositions.Add(new Vector2(pos.x, pos.z - wallDepth));
			}
			else
			{
				WallEndsPositions.Add(new Vector2(pos.x + wallDepth, pos.z));
				WallEndsPositions.Add(new Vector2(pos.x - wallDepth, pos.z));
			}

			return WallEndsPositions;
		}

		public bool IsHorizontal()
		{
			return LeftOrBottomTile.GlobalIndex_Y == RightOrTopTile.GlobalIndex_Y;
		}

		public bool IsVertical()
		{
			return LeftOrBottomTile.GlobalIndex_X == RightOrTopTile.GlobalIndex_X;
		}

		/// <summary>
		/// Unlike ==, this accepts the two tiles in either order.
		/// </summary>
		public bool IsWallBetween(PCTerrainGridTile tileA, PCTerrainGridTile tileB)
		{
			return (LeftOrBottomTile == tileA && RightOrTopTile == tileB) ||
			       (LeftOrBottomTile == tileB && RightOrTopTile == tileA);
		}

		public static bool operator ==(WallBetweenTwoTilesStruct lhs, WallBetweenTwoTilesStruct rhs)
		{
			return lhs.LeftOrBottomTile == rhs.LeftOrBottomTile && lhs.RightOrTopTile == rhs.RightOrTopTile;
		}

		public static bool operator !=(WallBetweenTwoTilesStruct lhs, WallBetweenTwoTilesStruct rhs)
		{
			return !(lhs == rhs);
		}

		public override bool Equals(object other)
		{
			if (other is WallBetweenTwoTilesStruct)
			{
				WallBetweenTwoTilesStruct wall2T = (WallBetweenTwoTilesStruct)other;
				return Equals(wall2T);
			}

			return false;
		}

		public bool Equals(WallBetweenTwoTilesStruct other)
		{
			return LeftOrBottomTile == other.LeftOrBottomTile && RightOrTopTile == other.RightOrTopTile;
		}

		/// <summary>
		/// The right hash is shifted, so the two positions mix differently; the fixed tile order
		/// keeps equal walls hashing the same.
		/// </summary>
		public override int GetHashCode()
		{
			int hashTemp1 = LeftOrBottomTile.GetHashCode().GetHashCode();
			int hashTemp2 = RightOrTopTile.GetHashCode().GetHashCode() << 2;
			return hashTemp1 ^ hashTemp2;
		}
	}
}
