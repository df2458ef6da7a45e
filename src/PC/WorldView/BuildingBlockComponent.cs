/*
 * A placed block that turns into a real building when it initializes. Initialize finds the runtime
 * building in the building manager by the asset's data ID. BuildBuilding then works out the
 * placement, checks the terrain grid for room and creates the structure under the block's parent.
 * On success the block's GameObject is destroyed unless the new structure is corrupted; on failure
 * the block stays and is flagged as colliding. The remaining members answer size, footprint,
 * prefab and id queries from BuildingAsset, with empty values when no asset is set.
 */
using System;
using PC.TerrainGrid;
using UnityEngine;
using Zenject;
using IXRANEX;
using PC.Settings;

namespace PC.WorldView
{
	[Serializable]
	public class BuildingBlockComponent : StructureBlockComponent
	{
		[Space]
        [Header("BUILDING CONFIG")]
		[SerializeField, BlockFieldToCopy]
		public PCBuildingAsset	BuildingAsset;
	
		[SerializeField][Inject]
		private PCBuildingManager		BuildingManager;
		[Inject]
		private PCTilesDefinitionsManager  TilesDefinitionsManager;
		[Inject]
		private VMScriptableObjectWithFactory<PCBuilding>.Factory BuildingFactory;
		
		[Header("Runtime")]
		private PCBuilding 				Building;

		protected override bool SnapToWaterSurface
		{
			get
			{
				// True only when an asset is set and its data marks it as on the surface.
				return (BuildingAsset && BuildingAsset.Data.OnSurface);
			}
		}

		public override void	Initialize()
		{
			base.Initialize();
			
			if (BuildingManager && BuildingAsset)
			{
				// If the manager or the asset is missing, the lookup is skipped; a null Building
				// then ends in the error log in BuildBuilding.
				BuildingManager.TryGetBuilding(BuildingAsset.Data.ID, out Building);
			}

			BuildBuilding();
		}

		private void	BuildBuilding()
		{
			if (Building)
			{
				// Rotation may swap width and length, so this flag feeds both the position
				// calculation and the area check.
				var isItemRotated = PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(RotationIndex);
				var buildPosition = CountVisibleObjectBoxPosition(gameObject.transform.position, Building, isItemRotated, 0, RotationIndex);
				// Height is adjusted only when the computed box sits at the block's own x and z.
				// Ground height wins if it is above the computed y, otherwise the block's own y is
				// used; ground 2 with a computed y of 1 gives 2.
				if (buildPosition.x.IsAlmostEqual(transform.position.x) && buildPosition.z.IsAlmostEqual(transform.position.z))
				{
					if (GroundHeight > buildPosition.y)
					{
						buildPosition.y = GroundHeight;
					}
					else
					{
						buildPosition.y = transform.position.y;
					}
				}
				
				var isAvailableArea = PCTerrainGridController.Instance.IsAvailableAreaForNewObject(Building, buildPosition, 
					isItemRotated, false, 0, RotationIndex, false, true, false, false, null);
				if (isAvailableArea)
				{
					var objectToBuild = PCTerrainGridController.Instance.WorldObjectController.CreateNewStructure(Building,
						buildPosition, RotationIndex, 0, 0, true, this.transform.parent, false, BeforeCreatingViewEvent, true, true, true);
					var structureInstance = objectToBuild.GetStructureInstance();
					structureInstance.ApplyVisualTransformation(VisualObjectPosition, VisualObjectRotation, VisualObjectScale, VisualData?.VisualObjectTransform, structureInstance);
					// A corrupted structure keeps this block alive, enabled and marked as
					// colliding; otherwise the block is no longer needed and is destroyed.
					if (structureInstance.IsCorrupted)
					{
						IsCollideWithOther	= true;
						enabled				= true;
					}
					else
					{
						Destroy(gameObject);
					}
				}
				else
				{
					// When there is no room, nothing is created and the block stays in place
					// marked as colliding.
					IsCollideWithOther	= true;
					Debug.LogError("BuildingBlockComponent: Can't place " + Building + " on " + buildPosition);
				}
			}
			else
			{
				Debug.LogError("BuildBuilding: No Building!" + name + " on " + transform.position);
			}
		}

		protected override bool	CanPlaceOnDeepWater()
		{
			// Deep water is allowed when any footprint group contains a DeepWater tile; otherwise
			// the base rule decides.
			if (BuildingAsset && TerrainGridController.TilesDefinitionsManager.IsAnyGroupContainsTileOfType(PCDataTilesTuple.EType.DeepWater, BuildingAsset.Data.Footprint))
				return true;
			
			return base.CanPlaceOnDeepWater();
		}

		protected override string[] GetFootprint()
		{
			if (!BuildingAsset)
				return null;
			
			return BuildingAsset.Data.Footprint;
		}

		public override bool PrefabUseLegacyWorldScale()
		{
			if (BuildingAsset && BuildingAsset.PrefabUseLegacyWorldScale)
				return true;
			
			return base.PrefabUseLegacyWorldScale();
		}

		/// <summary>
		/// Path for assigning an asset from code: it rebuilds the visual data before the shared
		/// change handling.
		/// </summary>
		public void SetBuildingAsset(PCBuildingAsset asset)
		{
			BuildingAsset = asset;
			RecreateVisualData();
			OnBuildingAssetChanged();
		}

		/// <summary>
		/// Path for a change made by the user: it resets the visual object transform instead of
		/// recreating the visual data.
		/// </summary>
		private void OnBuildingAssetChangedByUser()
		{
			ResetVisualObjectTransform(true);
			OnBuildingAssetChanged();
		}
			
		private void OnBuildingAssetChanged()
		{
			// Random rotation follows the asset only when automatic setting is allowed; otherwise
			// the current value stays.
			if (BuildingAsset && CanAutoSetRandomRotation)
			{
				RandomRotation = BuildingAsset.CanRandomRotate();
			}
			OnAssetChanged();
		}

		/// <summary>
		/// Width and length come from BuildingSize x and y; with no asset, all three size getters
		/// return zero.
		/// </summary>
		public override int		GetWidth()
		{
			if (BuildingAsset)
			{
				return BuildingAsset.Data.BuildingSize.x;
			}
			return 0;
		}
		
		public override int		GetLength()
		{
			if (BuildingAsset)
			{
				return BuildingAsset.Data.BuildingSize.y;
			}
			return 0;
		}

		public override Vector2Int	GetSize()
		{
			if (BuildingAsset)
			{
				return BuildingAsset.Data.BuildingSize;
			}
			return Vector2Int.zero;
		}

		public override Color	GetPrimitiveColor()
		{
			if (BuildingAsset)
			{
				return BuildingAsset.PrimitiveColor;
			}
			return Color.white;
		}

		public override GameObject	GetPrefab()
		{
			if (BuildingAsset)
			{
				return BuildingAsset.GetOriginalPrefab();
			}
			return null;
		}

		/// <summary>
		/// Returns an empty string with no asset, the data ID when that ID is non-empty, and
		/// otherwise the asset's object name.
		/// </summary>
		public override string	GetAssetID()
		{
			if (!BuildingAsset)
				return "";
			
			if (BuildingAsset.Data.ID.Length> 0)
				return BuildingAsset.Data.ID;
			
			return BuildingAsset.name;
		}
	}
}
