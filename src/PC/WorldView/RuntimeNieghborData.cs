/*
 * Per-cell snapshot read by the neighbor matching: presence, tile, position, unbuilt state, and
 * the attached structure and object. Clear resets every field so an instance can be reused.
 */
using System;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;

namespace PC.WorldView
{
	[Serializable, JsonIgnoreSerialization]
	public class RuntimeNieghborData
	{
		public bool Exist;
		public PCTerrainGridTile Tile;
		public Vector3 Position;
		
		public PCStructureInstance StructureInstance;
		public GameObject UnityGameObject;

		public bool IsUnbuilded;

		public void Clear()
		{
			Exist = false;
			Tile = null;
			Position = Vector3.zero;
			StructureInstance = null;
			UnityGameObject = null;
			IsUnbuilded = false;
		}
	}
}
