/*
 * Groups a set of terrain grid tiles into one cluster, owns the cluster's building, citizen,
 * disease and trait managers, and totals shelter and workforce slots from them. Initialize names
 * the cluster, creates and initializes the managers, then calls ReinitializeData. ReinitializeData
 * swaps the tile set, rebinds each tile to this cluster, computes edge tiles and chunk names, and
 * passes walls and connectors to the building manager. Tile sets are excluded from JSON, so after
 * loading the cluster waits for the game-loaded event and rebuilds its tiles from a chosen center
 * tile. Selection, activity changes and disposal are announced through non-serialized events.
 */
using I2.Loc;
using Newtonsoft.Json;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using Zenject;
using IXRANEX;
using PC.Extensions;
namespace PC
{
	public class PCCluster : VMSerializableScriptableObject, IDisposable, IClusterData, PC.Traits.ITraitConditionTarget
	{
		[JsonIgnore]
		[field: SerializeField]
		public HashSet<TerrainGrid.PCTerrainGridTile> Tiles { get; private set; } = new HashSet<TerrainGrid.PCTerrainGridTile>();
		[JsonIgnore]
		[field: SerializeField]
		public HashSet<TerrainGrid.PCTerrainGridTile> EdgeTiles { get; private set; } = new HashSet<TerrainGrid.PCTerrainGridTile>();
		[JsonIgnore]
		[field: SerializeField]
		public HashSet<string> TerrainChunksIds { get; private set; } = new HashSet<string>();

		[field: SerializeField]
		public PCClusterBuildingManager ClusterBuildingManager { get; private set; }
		[field: SerializeField]
		public PCClusterCitizenManager ClusterCitizenManager { get; private set; }
		[field: SerializeField]
		public PCClusterDiseaseManager ClusterDiseaseManager { get; private set; }

		[field: SerializeField]
		public Traits.PCTraitsManagerCluster ClusterTraitsManager { get; private set; }

		[Inject]
		PCClusterManager ClusterManager;
		[Inject]
		IGameManager GameManager;
		[Inject]
		LazyInject<TerrainGrid.PCTerrainGridController> TerrainGridController;

		[field: SerializeField]
		public bool Active { get; private set; }
		/// <summary>
		/// RefreshActiveState sets Active only from HasWarehouse(false); this property also accepts
		/// HasWarehouse(true).
		/// </summary>
		public bool IsActiveOrHasEncampment => Active || ClusterBuildingManager.HasWarehouse(true);

		[field: SerializeField]
		public string ClusterName { get; private set; }

		[field: SerializeField]
		public (string, int) ClusterNameData { get; private set; }

		[field: SerializeField]
		public int ColorIndex { get; private set; }

		[field: SerializeField]
		public TerrainGrid.PCTerrainGridTile CenterTile { get; private set; }
		public int BaseRegionAvailabilityID => CenterTile.RegionAvailabilityID;

		#region Events

		public event Action<PCCluster> EventNonSerializedClusterSelected;
		public event Action<PCCluster> EventNonSerializedClusterDeselected;
		public event Action<PCCluster> EventNonSerializedClusterSpecialSelected;
		public event Action<PCCluster> EventNonSerializedClusterSpecialDeselected;
		public event Action<PCCluster> EventNonSerializedClusterDisposed;
		public event Action<PCCluster> EventNonSerializedClusterActiveChanged;

		#endregion

		#region Interface implementations
		public PCCluster GetCluster()
		{
			return this;
		}

		public string GetChunksInfoString()
		{
			return string.Join(", ", TerrainChunksIds);
		}

		/// <summary>
		/// A non-empty ClusterName wins; otherwise the first item of ClusterNameData is translated
		/// as a localization id, with a "Number" parameter only when the number is not -1.
		/// </summary>
		public string GetClusterName()
		{
			if (ClusterName.IsNullOrEmpty() == false)
			{
				return ClusterName;
			}
			var (name, number) = ClusterNameData;
			return name.GetTranslationFromId(number != -1 ? new Dictionary<string, string>() { { "Number", number.ToString() } } : null);
		}

		/// <summary>
		/// Uses the same precedence as GetClusterName but builds a plain key: ("Name", 3) gives
		/// "Name3", ("Name", -1) gives "Name".
		/// </summary>
		public string GetClusterNameKeyId()
		{
			if (ClusterName.IsNullOrEmpty() == false)
			{
				return ClusterName;
			}
			var (name, number) = ClusterNameData;
			return number != -1 ? name + number.ToString() : name;
		}
		#endregion

		/// <summary>
		/// The managers must exist before ReinitializeData runs, because it hands walls, connectors
		/// and buildings to ClusterBuildingManager; the traits manager is initialized first.
		/// </summary>
		public void Initialize(int colorIndex, PCClusterInitializationData initializationData)
		{
			ClusterName = ClusterManager.GetAvailableDistrictName();
			ClusterNameData = ClusterManager.GetAvailableDistrictNameData();
			ColorIndex = colorIndex;

			ClusterBuildingManager = GenericFactory.Create<PCClusterBuildingManager>(this);
			ClusterCitizenManager = GenericFactory.Create<PCClusterCitizenManager>(this);
			ClusterTraitsManager = GenericFactory.Create<Traits.PCTraitsManagerCluster>(this);
			ClusterDiseaseManager = GenericFactory.Create<PCClusterDiseaseManager>(this);

			ClusterTraitsManager.Initialize(this);
			ClusterBuildingManager.Initialize(this);
			ClusterCitizenManager.Initialize(this);
			ClusterDiseaseManager.Initialize(this);

			ReinitializeData(initializationData);
		}

		/// <summary>
		/// Null data returns at once, leaving the current tiles, edges and center tile unchanged.
		/// </summary>
		public void ReinitializeData(PCClusterInitializationData initializationData)
		{
			if (initializationData == null)
			{
				return;
			}

			TerrainGrid.PCTerrainGridController terrainGridController = TerrainGridController.Value;

			// EdgeTiles is rebuilt from scratch, but chunk names are only added, so names from
			// earlier calls stay in TerrainChunksIds.
			void FillEdgeTiles()
			{
				EdgeTiles = new HashSet<TerrainGrid.PCTerrainGridTile>();
				foreach (TerrainGrid.PCTerrainGridTile tile in Tiles)
				{
					TerrainChunksIds.Add(tile.ParentSection.ThisTerrain.name);
					if (CheckIsClusterEdgeTile(terrainGridController, tile))
					{
						EdgeTiles.Add(tile);
					}
				}
			}

			// Old tiles are released before Tiles is replaced; tiles that are also in the new set
			// get bound again just below.
			UnbindClusterFromTiles();

			Tiles = initializationData.Tiles;

			// Binding must come before FillEdgeTiles, because the edge test compares each
			// neighbour's cluster with this one.
			BindClusterToTiles();

			// ElementAt(0) throws on an empty set, so the data must hold at least one tile; the
			// center is simply the first tile enumerated.
			CenterTile = Tiles.ElementAt(0);

			FillEdgeTiles();

			ClusterBuildingManager.SetWalls(initializationData.Walls);
			ClusterBuildingManager.SetConnectors(initializationData.Connectors);
			ClusterBuildingManager.SetWallBetweenTwoTilesList(initializationData.WallBetweenTwoTilesList.Select(wall => wall.ClusterWallHandle).ToHashSet());

			// When buildings are reassigned, the center moves to the structure center of the first
			// building, if there is one.
			if (initializationData.ReassignBuildings)
			{
				ClusterBuildingManager.ReassignBuildings(initializationData.BuildingInstances);
				PCBuildingInstance buildingInstance = ClusterBuildingManager.BuildingInstances.FirstOrDefault();
				if (buildingInstance)
				{
					CenterTile = buildingInstance.GetStructureInstance().CenterTile;
				}
			}

			ClusterManager.GetState().NotifyTilesInClusterRangeChanged(this);
		}

		private void BindClusterToTiles()
		{
			foreach (TerrainGrid.PCTerrainGridTile tile in Tiles)
			{
				tile.SetClusterOnTile(this);
			}
		}

		/// <summary>
		/// Clears only tiles that still point at this cluster, so a tile already taken by another
		/// cluster keeps its owner. The null check covers calls after OnDestroy has cleared Tiles.
		/// </summary>
		private void UnbindClusterFromTiles()
		{
			if (Tiles == null)
			{
				return;
			}

			foreach (TerrainGrid.PCTerrainGridTile tile in Tiles)
			{
				if (tile.GetClusterOnTile() == this)
				{
					tile.SetClusterOnTile(null);
				}
			}
		}

		/// <summary>
		/// A tile is an edge when any of its four orthogonal neighbours is missing (null) or
		/// belongs elsewhere; diagonals are ignored. A tile whose up neighbour belongs to another
		/// cluster is therefore an edge tile.
		/// </summary>
		private bool CheckIsClusterEdgeTile(TerrainGrid.PCTerrainGridController terrainGridController, TerrainGrid.PCTerrainGridTile tile)
		{
			bool IsClusterEdgeTile(TerrainGrid.PCTerrainGridTile t) => t == null || t.GetClusterOnTile() != this;

			terrainGridController.GetHorizontalAndVerticalNeighborTiles(tile, out TerrainGrid.PCTerrainGridTile left, out TerrainGrid.PCTerrainGridTile down, out TerrainGrid.PCTerrainGridTile right, out TerrainGrid.PCTerrainGridTile up);

			return IsClusterEdgeTile(left) || IsClusterEdgeTile(right) || IsClusterEdgeTile(up) || IsClusterEdgeTile(down);
		}

		/// <summary>
		/// The disposed event and manager disposal run only when CanExecuteOnDestroyMethod allows
		/// it, but tiles are always unbound and both tile sets nulled. CenterTile is cleared only
		/// after the base call, and only when InternalDestroy is set.
		/// </summary>
		public override void OnDestroy()
		{
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				EventNonSerializedClusterDisposed?.Invoke(this);
				ClusterCitizenManager.Dispose();
				ClusterBuildingManager.Dispose();
			}

			UnbindClusterFromTiles();
			Tiles = null;
			EdgeTiles = null;

			base.OnDestroy();

			if (InternalDestroy)
			{
				CenterTile = null;
			}
		}

		/// <summary>
		/// DestroyImmediate runs OnDestroy synchronously, so the manager is notified only after the
		/// tiles have been released.
		/// </summary>
		public void Dispose()
		{
			DestroyImmediate(this);
			ClusterManager.NotifyClusterStateChange();
		}

		public void SelectCluster()
		{
			EventNonSerializedClusterSelected?.Invoke(this);
		}

		public void DeselectCluster()
		{
			EventNonSerializedClusterDeselected?.Invoke(this);
		}

		public void SpecialSelectCluster()
		{
			EventNonSerializedClusterSpecialSelected?.Invoke(this);
		}

		public void SpecialDeselectCluster()
		{
			EventNonSerializedClusterSpecialDeselected?.Invoke(this);
		}

		/// <summary>
		/// Counts the total capacity of every registered shelter, whether or not its slots are
		/// occupied.
		/// </summary>
		public int GetShelterSlotsInClusterCount()
		{
			int slots = 0;
			_ = ClusterCitizenManager.Citizens.Count;

			foreach (PCBuildingFunctionModuleCitizensHolder shelter in ClusterCitizenManager.AccommodationDistributor.GetRegisteredShelters)
			{
				slots += shelter.TotalSlots;
			}

			return slots;
		}

		/// <summary>
		/// Free slots per shelter are TotalSlots minus SlotsInUse; shelters of 10/4 and 6/6 give 6.
		/// With onlyWithElectricity, shelters without electricity are skipped.
		/// </summary>
		public int GetAvailableShelterSlotsInClusterCount(bool onlyWithElectricity = false)
		{
			int freeSlots = 0;
			foreach (PCBuildingFunctionModuleCitizensHolder shelter in ClusterCitizenManager.AccommodationDistributor.GetRegisteredShelters)
			{
				if (onlyWithElectricity && shelter.HasElectricityProvided() == false)
				{
					continue;
				}
				int slots = shelter.TotalSlots - shelter.SlotsInUse;
				freeSlots += slots;
			}

			return freeSlots;
		}

		/// <summary>
		/// Adds GetWorkforceSlots over every workforce of every building in the cluster; buildings
		/// whose workforce list is null contribute nothing.
		/// </summary>
		public int GetWorkforceSlotsInClusterCount()
		{
			int slots = 0;
			for (int i = 0; i < ClusterBuildingManager.BuildingInstances.Count; i++)
			{
				PCBuildingInstance building = ClusterBuildingManager.BuildingInstances[i];
				if (building.GetWorkforces() == null)
				{
					continue;
				}
				IReadOnlyList<Citizens.PCCitizenWorkforce> workforce = building.GetWorkforces();

				foreach (var work in workforce)
				{
					slots += work.GetWorkforceSlots();
				}
			}
			return slots;
		}

		/// <summary>
		/// Same walk as GetWorkforceSlotsInClusterCount, but counts only free slots.
		/// </summary>
		public int GetAvailableWorkforceSlotsInClusterCount()
		{
			int slots = 0;
			for (int i = 0; i < ClusterBuildingManager.BuildingInstances.Count; i++)
			{
				PCBuildingInstance building = ClusterBuildingManager.BuildingInstances[i];
				if (building.GetWorkforces() == null)
				{
					continue;
				}
				IReadOnlyList<Citizens.PCCitizenWorkforce> workforce = building.GetWorkforces();

				foreach (var work in workforce)
				{
					slots += work.GetFreeSlotsCount();
				}
			}
			return slots;
		}

		/// <summary>
		/// The building manager merges from the other cluster's building manager, while the citizen
		/// manager receives the whole cluster.
		/// </summary>
		internal void Merge(PCCluster clusterToMerge)
		{
			ClusterBuildingManager.Merge(clusterToMerge.ClusterBuildingManager);
			ClusterCitizenManager.Merge(clusterToMerge);
		}

		/// <summary>
		/// Active follows HasWarehouse(false), and the event fires only when the value actually
		/// flips.
		/// </summary>
		internal void RefreshActiveState()
		{
			bool isActive = ClusterBuildingManager.HasWarehouse(false);
			if (Active != isActive)
			{
				Active = isActive;
				EventNonSerializedClusterActiveChanged?.Invoke(this);
			}
		}

		public bool IsInRange(TerrainGrid.PCTerrainGridTile tile)
		{
			return Tiles.Contains(tile);
		}

		/// <summary>
		/// Both log values live on the citizen manager's crime manager; these properties read and
		/// write them there.
		/// </summary>
		public PCResourceSet LogInfo_StolenResources { get => ClusterCitizenManager.ClusterCrimeManager.LogInfo_StolenResources; set => ClusterCitizenManager.ClusterCrimeManager.LogInfo_StolenResources = value; }
		public int LogInfo_InjuredCitizens { get => ClusterCitizenManager.ClusterCrimeManager.LogInfo_InjuredCitizens; set => ClusterCitizenManager.ClusterCrimeManager.LogInfo_InjuredCitizens = value; }

		public void RequestClusterViewAndSelfFocus()
		{
			ClusterManager.GetState().RequestClusterViewShow();
			TerrainGrid.PCTerrainGridController.Instance.RequestFocusOnSelectedCluster(this);
		}

		/// <summary>
		/// Subscription is deferred to the game-loaded event, because binding tiles and
		/// recalculating the range need the rest of the loaded game.
		/// </summary>
		protected override void HandleDeserialization(StreamingContext context)
		{
			base.HandleDeserialization(context);

			lock (GameManager)
			{ 
				GameManager.EventGameLoaded += OnGameLoaded;
			}
		}

		/// <summary>
		/// Unsubscribing first makes the rebuild run once per load.
		/// </summary>
		private void OnGameLoaded()
		{
			GameManager.EventGameLoaded -= OnGameLoaded;

			BindClusterToTiles();

			// We need to reassign some fields for the cluster that are not serializable or are expensive to save
			PCBuildingInstance building = ClusterBuildingManager.BuildingInstances.FirstOrDefault();
			// The saved CenterTile is the fallback when no building gives a better tile.
			var _cenTile = CenterTile;
			PCClusterInitializationData regionInitializationData;

			if (building != null)
			{
				// We reassign the central tile to the center tile of the first building
				if (building.GetStructureInstance().CenterTile.RegionAvailabilityID != 0)
				{
					_cenTile = building.GetStructureInstance().CenterTile;
				}
				else // Or to the first occupied tile whose region availability ID is not 0
				{
					TerrainGrid.PCTerrainGridTile onlyValidTile = building.GetStructureInstance().OccupiedTiles.FirstOrDefault(t => t.RegionAvailabilityID != 0);

					if (onlyValidTile != null)
					{
						_cenTile = onlyValidTile;
					}
				}
			}

			// Clusters with walls or connectors get their tiles recalculated from the center
			// tile's global grid index; the result is read from CurrentlyCalculatedCluster and
			// then cleared on the manager. Other clusters take the whole region for the tile's
			// RegionAvailabilityID.
			if (ClusterBuildingManager.HasAnyWallOrConnector)
			{
				ClusterManager.RecalculateClusterTiles(new Vector2Int(_cenTile.GlobalIndex_X, _cenTile.GlobalIndex_Y));
				regionInitializationData = ClusterManager.CurrentlyCalculatedCluster;
				ClusterManager.ClearCurrentlyCalculatedCluster();
			}
			else
			{
				regionInitializationData = ClusterManager.GetRegionInitializationData(_cenTile.RegionAvailabilityID);
			}

			ReinitializeData(regionInitializationData);
		}

		public bool IsAffectedByTrait(Traits.PCTraitInstance traitInstance)
		{
			return ClusterTraitsManager.IsAffectedByTrait(traitInstance);
		}
	}
}
