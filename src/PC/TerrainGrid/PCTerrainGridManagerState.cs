/*
 * Keeps runtime terrain grid state: a camera target pose, an index of tile coordinates per
 * visibility, the set of revealed tiles, and events for camera focus and grid material visibility.
 * Tile coordinates are stored as a map from GlobalIndex_X to a set of GlobalIndex_Y, so each (x,
 * y) appears at most once per bucket. OnDestroy clears both events and sets both collections to
 * null, so the Register methods must not run afterwards.
 */
using System;
using System.Collections.Generic;
using PC.GameEvents;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.TerrainGrid
{
	public class PCTerrainGridManagerState : VMSerializableScriptableObject
	{
		private const string UnlockedClosedTerrainFlag = "FinishedOpenPowerplantGatehouse";

		[field: SerializeField]
		public event Action EventCameraFocusReached;

		[field: SerializeField]
		public event Action<bool> EventGridMaterialVisibleChanged;

		[Inject]
		private PCGameEventsFlagsController FlagsController;
		
		[Inject]
		public PCTilesDefinitionsManager DefinitionsManager { get; private set; }

		//=== SETTLEMENT GENERATION BEGIN =======

		public Vector3 CameraTargetPosition;
		public Vector3 CameraLocalPosition;
		public Quaternion CameraTargetRotation;

		public Dictionary<PCTerrainGridTileVisibilityController.Visibility, Dictionary<int, HashSet<int>>> TilesVisibility = new();

		public Dictionary<int, HashSet<int>> RevealedTiles = new();

		public override void OnDestroy()
		{
			base.OnDestroy();
			
			EventCameraFocusReached = null;
			EventGridMaterialVisibleChanged = null;

			TilesVisibility?.Clear();
			TilesVisibility = null;

			RevealedTiles?.Clear();
			RevealedTiles = null;
		}

		/// <summary>
		/// Moves the tile from the bucket of tile.CurrentVisibility to newVisibility and drops any
		/// inner sets and maps left empty. It must run before the tile's CurrentVisibility changes,
		/// or the old bucket keeps the tile.
		/// </summary>
		public void RegisterVisibility(PCTerrainGridTileVisibilityController.Visibility newVisibility, PCTerrainGridTile tile)
		{
			var lastVisibility = tile.CurrentVisibility;

			if (TilesVisibility.TryGetValue(lastVisibility, out var tilesMap) && tilesMap.TryGetValue(tile.GlobalIndex_X, out var tilesYs))
			{
				tilesYs.Remove(tile.GlobalIndex_Y);

				if (tilesYs.Count == 0)
				{
					tilesMap.Remove(tile.GlobalIndex_X);
				}

				if (tilesMap.Count == 0)
				{
					TilesVisibility.Remove(lastVisibility);
				}
			}

			if (!TilesVisibility.TryGetValue(newVisibility, out tilesMap))
			{
				tilesMap = new Dictionary<int, HashSet<int>>();
				TilesVisibility.Add(newVisibility, tilesMap);
			}

			if (!tilesMap.TryGetValue(tile.GlobalIndex_X, out tilesYs))
			{
				tilesYs = new HashSet<int>();
				tilesMap.Add(tile.GlobalIndex_X, tilesYs);
			}

			tilesYs.Add(tile.GlobalIndex_Y);
		}

		/// <summary>
		/// Tiles are only ever added here; the HashSet ignores a tile that is already registered.
		/// </summary>
		public void RegisterRevealedTile(PCTerrainGridTile tile)
		{
			var tilesMap = RevealedTiles;

			if (tilesMap.TryGetValue(tile.GlobalIndex_X, out var tilesYs))
			{
				tilesYs.Add(tile.GlobalIndex_Y);
			}
			else
			{
				tilesMap.Add(tile.GlobalIndex_X, new HashSet<int>{tile.GlobalIndex_Y});
			}
		}

		public bool IsTerrainUnlocked(int lockID)
		{
			return FlagsController.HasCityFlag(UnlockedClosedTerrainFlag);
		}

		public void NotifyCameraFocusReached()
		{
			EventCameraFocusReached?.Invoke();
		}

		public void NotifyGridMaterialVisibleChanged(bool visible)
		{
			EventGridMaterialVisibleChanged?.Invoke(visible);
		}
		
		//=== SETTLEMENT GENERATION END =======
	}
}
