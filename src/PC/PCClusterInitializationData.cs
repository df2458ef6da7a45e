/*
 * Holds the working data for building or rebuilding one cluster: its source cluster, separate sets
 * of tiles, walls and connectors, existing and pending walls between tile pairs, flags that steer
 * flood filling and building handling, and a building list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;

namespace PC
{
	[JsonIgnoreSerialization]
	public class PCClusterInitializationData : IDisposable
	{
		public PCCluster SourceCluster;
		public HashSet<PCTerrainGridTile> Tiles = new HashSet<PCTerrainGridTile>();
		public HashSet<PCTerrainGridTile> Walls = new HashSet<PCTerrainGridTile>();
		public HashSet<PCTerrainGridTile> Connectors = new HashSet<PCTerrainGridTile>();
		public HashSet<WallBetweenTwoTilesStruct> WallBetweenTwoTilesList = new HashSet<WallBetweenTwoTilesStruct>();
		public List<WallBetweenTwoTilesStruct> WallsThatWillBeBetweenTwoTilesList = new List<WallBetweenTwoTilesStruct>();
		public bool ReassignBuildings;
		public bool IsConnectedWithDeepWater;
		public bool IsConnectedWithPlatform;
		public bool CancelFloodFillWhenDeepWaterReached;
		public bool CheckForBlueprint;
		public List<PCBuildingInstance> BuildingInstances;

		/// <summary>
		/// Only drops references; the collections are not cleared, so any code still holding one
		/// keeps its contents.
		/// </summary>
		public void Dispose()
		{
			SourceCluster = null;
			Tiles = null;
			Walls = null;
			Connectors = null;
			WallBetweenTwoTilesList = null;
			WallsThatWillBeBetweenTwoTilesList = null;
			BuildingInstances = null;
		}
	}
}
