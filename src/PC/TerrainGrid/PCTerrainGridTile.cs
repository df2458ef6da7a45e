/*
 * Models one cell of the terrain grid: it holds the cell's section, global and fixed indices, its
 * ground and gameplay heights, its tile definitions, and a TileContentData that tracks the
 * resource deposit, structure and platform structure placed on it. Placement code asks
 * IsAvailableForNewContent, which runs terrain, region, tile-type, slope, resource and occupancy
 * checks in turn and can post screen messages into a selection status collection. Platform and
 * ladder rules combine that content with building-phase marks from MarkTileInBuildingPhase and
 * with proposed connections that neighbouring tiles record on each other. Shared services are
 * reached through static fields, so SetStatics must run before any tile query and ResetStatics
 * clears them. The tile also records its pixel in the parent section's interaction texture, and
 * ConstructionRequestsReceiversChecker tests tiles against the squared warehouse range of request
 * receivers.
 */
using Newtonsoft.Json;
using PC.Logistics;
using PC.TechTree;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.TerrainGrid
{
	/// <summary>
	/// Equality and hashing rest only on _TileHashCode, which the constructor sets and Dispose
	/// changes to -1, so two tile objects built with the same code compare equal.
	/// </summary>
	public class PCTerrainGridTile : ILogisticPointTile
	{
		/// <summary>
		/// Raised as the last step of OnTilesContentChanged, after the resource, structure and
		/// platform instances on the tile have been notified.
		/// </summary>
		public event Action<PCTerrainGridTile> EventContentChanged;

		/// <summary>
		/// Shared by every tile: the frame of the latest ground or content change. A tile's cached
		/// ground-edge answer computed at or before this frame is recomputed on its next query.
		/// </summary>
		private static int LastChangeOnGroundEdgeDoneAtFrame = -1;

		/// <summary>
		/// Index inside the parent section; the global index adds the section's tile offset to it.
		/// </summary>
		[SerializeField] public int LocalIndex_X;
		[SerializeField] public int LocalIndex_Y;
		[SerializeField] public int GlobalIndex_X;
		[SerializeField] public int GlobalIndex_Y;
		/// <summary>
		/// Starts equal to the global index; UpdateFixedIndex then shifts it by the grid minimum,
		/// e.g. global 5 with minimum -3 gives fixed 8, so the lowest tile gets 0.
		/// </summary>
		[SerializeField] public int FixedIndex_X;
		[SerializeField] public int FixedIndex_Y;
		/// <summary>
		/// Terrain height from SetHeight; GameplayHeight equals it unless a platform with a
		/// tile-type override raises the tile.
		/// </summary>
		[SerializeField] public float GroundHeight;
		[SerializeField] public float GameplayHeight;
		/// <summary>
		/// Compared in CheckAngleToFlatGround against the grid manager's per-use slope limits.
		/// </summary>
		[SerializeField] public float AngleToFlatGround = 0.0f;
		[SerializeField] public Vector3 GroundNormalVector;
		[SerializeField] public Vector3 GroundCenterPosition;
		/// <summary>
		/// GroundCenterPosition with its y replaced by GameplayHeight, rebuilt in
		/// UpdatePositionAndDefinition.
		/// </summary>
		[SerializeField] public Vector3 CenterPosition;
		/// <summary>
		/// Terrain definition from SetType; DefinitionAsset is the effective one and holds a
		/// finished road platform's override when there is one.
		/// </summary>
		[SerializeField] public PCTileDefinitionAsset GroundDefinitionAsset;
		[SerializeField] public PCTileDefinitionAsset DefinitionAsset;
		[SerializeField] public PCTerrainGridTile.TileContentData Content;

		/// <summary>
		/// Region IDs written by the region availability setters; RegionAvailabilityID above zero
		/// counts as being in a region.
		/// </summary>
		[SerializeField] private int _HighRegionAvailabilityID;
		[SerializeField] private int _ClosedTerrainID;
		/// <summary>
		/// Value and frame stored by CacheIsHighRegionAvailable for callers that cache the
		/// high-region query per frame.
		/// </summary>
		[JsonIgnore] private bool _IsHighRegionAvailableByID_Cached;
        [SerializeField] private int _RegionAvailabilityId;
		private PCCluster _LastClusterOnTile;
		[JsonIgnore] private HashSet<PCClusterWall> _ClusterWalls;
		[JsonIgnore] private HashSet<WallBetweenTwoTilesStruct> _ProposedClusterWalls;
		/// <summary>
		/// Holds the flag of the running IsEnoughCloseToGroundEdgeForPlatform call, because the
		/// range scan callback receives only the tile and must read the flag from here.
		/// </summary>
		[JsonIgnore] private bool _IsEnoughCloseToAvailableGroundEdgeForPlatform_AlowUnavailableGrounds;

		[SerializeField] public PCTerrainGridTile.EHighlightByEditingModeType HighlightedByEditingMode;
		[JsonIgnore] private PCTerrainGridTile.ClusterHighlightTileCacheData _ClusterHighlightCacheData;

		/// <summary>
		/// Created on first access through VisibilityController and disposed in Dispose.
		/// </summary>
		[SerializeField] private PCTerrainGridTileVisibilityController _VisibilityController;
		[JsonIgnore] public bool LockRegisterVisibilityObserver = false;

		public Component LockPlatformEdgeSetByObject_Component;

		/// <summary>
		/// Supplies the index offsets in Initialize, the construction requests manager and the
		/// interaction texture state used by the pixel methods.
		/// </summary>
		[JsonIgnore] public PCTerrainGridSectionController ParentSection;
		/// <summary>
		/// Static services shared by every tile and by the nested checker; filled by SetStatics and
		/// nulled by ResetStatics.
		/// </summary>
		private static PCTerrainRegionAvailabilityController TerrainRegionAvailabilityController;
		private static PCTerrainGridController GridController;
		public static PCTerrainGridManager TerrainGridManager;
		private static PCLogisticManager LogisticManager;
		private static PCTechTreeManager TechTreeManager;
		private static PCDefaults Defaults;

		/// <summary>
		/// Fixed text returned by ToString for every tile.
		/// </summary>
		const string StringName = "T";

		public bool IsTileReservedByConstructionProcess;
		/// <summary>
		/// Symmetric set: RefreshProposedConnectionsToNeighborTilesAtDifferentHeight adds each link
		/// on both tiles and MarkTileInBuildingPhase with a false value removes it from both.
		/// </summary>
		private HashSet<PCTerrainGridTile> _ProposedConnectionsToNeighborTilesAtDifferentHeight;

		/// <summary>
		/// The hash code given here drives Equals and GetHashCode, so callers must give each live
		/// tile a distinct value.
		/// </summary>
		public PCTerrainGridTile(int tileHashSet)
		{
			_TileHashCode = tileHashSet;
		}

		/// <summary>
		/// Null gives false; otherwise only the hash codes are compared, not positions or content.
		/// </summary>
		public bool Equals(PCTerrainGridTile other)
		{
			if (other == null) {
				return false;
			}

			return _TileHashCode == other._TileHashCode;
		}

		/// <summary>
		/// Requires the exact same runtime type, so an instance of a derived type never equals a
		/// base tile even with the same code.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) {
				return false;
			}

			if (ReferenceEquals(this, obj)) {
				return true;
			}

			if (obj.GetType() != this.GetType()) {
				return false;
			}

			return EqualsHelper(this, (PCTerrainGridTile)obj);
		}

		/// <summary>
		/// Returns the constructor value, or -1 once Dispose has run.
		/// </summary>
		public override int GetHashCode()
		{
			return _TileHashCode;
		}

		private static bool EqualsHelper(PCTerrainGridTile tileA, PCTerrainGridTile tileB)
		{
			return tileA._TileHashCode == tileB._TileHashCode;
		}

		public static bool Exist(PCTerrainGridTile tile)
		{
			return tile != null;
		}

		/// <summary>
		/// Read through ParentSection, so it is reachable only while the tile belongs to a section.
		/// </summary>
		private PCConstructionsRequestsManager ConstructionRequestsManager => ParentSection.ConstructionRequestsManager;

		/// <summary>
		/// Must run before any tile query that touches region, grid, logistic, tech tree or default
		/// data, since those members read these statics directly.
		/// </summary>
		public static void SetStatics(PCTerrainRegionAvailabilityController terrainRegionAvailabilityController, PCTerrainGridController gridController, PCTerrainGridManager terrainGridManager, PCLogisticManager logisticManager, PCTechTreeManager techTreeManager, PCDefaults defaults)
		{
			TerrainRegionAvailabilityController = terrainRegionAvailabilityController;
			GridController = gridController;
			TerrainGridManager = terrainGridManager;
			LogisticManager = logisticManager;
			TechTreeManager = techTreeManager;
			Defaults = defaults;
		}

		/// <summary>
		/// After this, any query that reads the statics fails until SetStatics runs again.
		/// </summary>
		public static void ResetStatics()
		{
			TerrainRegionAvailabilityController = null;
			GridController = null;
			TerrainGridManager = null;
			LogisticManager = null;
			TechTreeManager = null;
			Defaults = null;
		}

		public override string ToString()
		{
			return StringName;
		}

		/// <summary>
		/// ParentSection is stored first because the global index reads its offsets; e.g. local (3,
		/// 2) in a section offset by (64, 0) gives global and GlobalIndexVector (67, 2). Content is
		/// created last and given this tile so its nested data can call back into
		/// UpdatePositionAndDefinition.
		/// </summary>
		public void Initialize(PCTerrainGridSectionController parentSection, int x, int y, Vector3 centerPosition)
		{
			this.ParentSection = parentSection;
			this.LocalIndex_X = x;
			this.LocalIndex_Y = y;
			this.GlobalIndex_X = this.GlobalIndexVector.x = LocalIndex_X + ParentSection.SectionTileIndexOffset_X;
			this.GlobalIndex_Y = this.GlobalIndexVector.y = LocalIndex_Y + ParentSection.SectionTileIndexOffset_Y;
			this.FixedIndex_X = GlobalIndex_X;
			this.FixedIndex_Y = GlobalIndex_Y;
			this.GroundCenterPosition = centerPosition;

			this.Content = new TileContentData();
			this.Content.Initialize(this);
		}

		/// <summary>
		/// Height and definition follow different rules: any platform whose road archetype has a
		/// tile-type override lifts the tile at once, while the overriding definition is used only
		/// once the road exists or its construction command has finished, so a platform under
		/// construction already has its height but keeps the ground definition.
		/// </summary>
		public void UpdatePositionAndDefinition()
		{
			if (DefinitionAssetByConstructionForHeight) {  //because height definition has higher priority
				// The height getter returns non-null only when a platform structure exists, so a
				// platform structure is present here.
				GameplayHeight = Content.GetPlatformStructure().VisualPosition.y;
				CenterPosition = new Vector3(GroundCenterPosition.x, GameplayHeight, GroundCenterPosition.z);
			}
			else {
				GameplayHeight = GroundHeight;
				CenterPosition = GroundCenterPosition;
			}


			PCTileDefinitionAsset newDefinition = DefinitionAssetByConstructionForGameplay;
			if (newDefinition) {
				DefinitionAsset = newDefinition;
			}
			else {
				DefinitionAsset = GroundDefinitionAsset;
			}

			// Marks the frame as a ground-edge change so every tile's cached edge-proximity answer
			// is recomputed on its next query.
			OnLastChangeOnGroundEdgeDoneAtFrame();
		}

		/// <summary>
		/// Drops the tile's references and sets the code to -1; later calls to
		/// TryGetPlatformStructure log an error because Content is null.
		/// </summary>
		public void Dispose()
		{
			this._TileHashCode = -1;
			this.ParentSection = null;
			this.Content = null;
			if (ExistVisibilityController) {
				_VisibilityController.Dispose();
			}
			this._VisibilityController = null;
			this._ClusterHighlightCacheData = null;
			// The ClusterWalls getter creates the set if it was never used, so this Clear runs
			// even on a tile without walls.
			this.ClusterWalls.Clear();
			this._ClusterWalls = null;
		}

		/// <summary>
		/// Needs GridController from SetStatics and must run again whenever the grid minimum
		/// changes.
		/// </summary>
		public void UpdateFixedIndex()
		{
			this.FixedIndex_X = GlobalIndex_X - GridController.GetMinTileIndexX;
			this.FixedIndex_Y = GlobalIndex_Y - GridController.GetMinTileIndexY;
		}

		/// <summary>
		/// Moves the ground center to the new height, then recomputes gameplay height, center
		/// position and definition.
		/// </summary>
		public void SetHeight(float height)
		{
			this.GroundHeight = height;
			this.GroundCenterPosition.y = GroundHeight;
			this.UpdatePositionAndDefinition();
		}

		public void SetAngleToFlatGround(float angle)
		{
			this.AngleToFlatGround = angle;
		}

		public void SetGroundNormalVector(Vector3 vec)
		{
			this.GroundNormalVector = vec;
		}

		/// <summary>
		/// Stores the terrain type and recomputes, so the effective DefinitionAsset switches too
		/// unless a finished platform overrides it.
		/// </summary>
		public void SetType(PCTileDefinitionAsset definition)
		{
			this.GroundDefinitionAsset = definition;
			this.UpdatePositionAndDefinition();
		}


		/// <summary>
		/// True only when this tile is the center of the structure in Content and the footprint
		/// matches. Rotation matters only for non-square sizes: a 2x3 query matches a 2x3 structure
		/// only if both swap flags agree, while a 3x3 query ignores rotation.
		/// </summary>
		public bool IsCenterAndFitToContentObject(bool shouldSwapSlotSizeBecauseOfRotation, int width, int length)
		{
			PCTerrainGridTile centerContentTile = Content.TileStructure.GetCenterTile();
			if (centerContentTile == null) {
				return false;
			}

			// Reference comparison, as the class defines no equality operator.
			if (centerContentTile != this) {
				return false;
			}

			if (width != length) {
				if (shouldSwapSlotSizeBecauseOfRotation != Content.TileStructure.GetShouldSwapSlotSizeBecauseOfRotation()) {
					return false;
				}
			}

			if (width != Content.TileStructure.GetWidth()) {
				return false;
			}

			if (length != Content.TileStructure.GetLength()) {
				return false;
			}

			return true;
		}

		public void SetAvailabilityRegionID(int id)
		{
			if (_RegionAvailabilityId != id) {
				_RegionAvailabilityId = id;
			}
		}

		public void SetHighRegionAvailability(int id) {
			_HighRegionAvailabilityID = id;
		}

		public void SetClosedTerrainID(int id)
		{
			_ClosedTerrainID = id;
		}

		/// <summary>
		/// An ID of zero or below counts as no region, so such a tile passes only through a region
		/// connector platform.
		/// </summary>
		public bool HasRegionAvailabilityOrRegionConnector()
		{
			return RegionAvailabilityID > 0 || HasRegionConnector();
		}

		/// <summary>
		/// Reads the cached IsPlatform flag, then requires a platform that is not being
		/// deconstructed, or with checkIsGood a finished one.
		/// </summary>
		public bool HasRegionConnector(bool checkIsGood = false)
		{
			return Content.IsPlatform && IsPlatformTile(false, checkIsGood);
		}

		/// <summary>
		/// Wraps CheckExistPlatformInAnyCondition_Or_IsGoodBlueprint in a ValueAtFrameCacheData
		/// created on first use; CheckAndUpdateExist supplies the value.
		/// </summary>
		private ValueAtFrameCacheData<bool> ExistPlatformInAnyCondition_Or_IsGoodBlueprint_AtCurrentFrame => _ExistPlatformInAnyCondition_Or_IsGoodBlueprint_AtCurrentFrame ?? (_ExistPlatformInAnyCondition_Or_IsGoodBlueprint_AtCurrentFrame = new ValueAtFrameCacheData<bool>(CheckExistPlatformInAnyCondition_Or_IsGoodBlueprint));
		private ValueAtFrameCacheData<bool> _ExistPlatformInAnyCondition_Or_IsGoodBlueprint_AtCurrentFrame;

		public bool CheckExistPlatformInAnyCondition_Or_IsGoodBlueprint_AtCurrentFrame()
		{
			return ExistPlatformInAnyCondition_Or_IsGoodBlueprint_AtCurrentFrame.CheckAndUpdateExist();
		}

		/// <summary>
		/// With both flags false this reduces to the IsPlatform flag plus a platform that is not
		/// being deconstructed; blueprints are not consulted here.
		/// </summary>
		public bool CheckExistPlatformInAnyCondition_Or_IsGoodBlueprint()
		{
			return HasOrWillHaveRegionConnector(false, false);
		}

		/// <summary>
		/// The second branch goes through IsPlatformTile in building-phase mode, which also counts
		/// any platform structure already present, or a good building-phase mark while a road is
		/// chosen.
		/// </summary>
		public bool HasOrWillHaveRegionConnector(bool checkAlsoForBuildingPhase, bool checkExistingIsGood)
		{
			return (Content.IsPlatform && IsPlatformTile(false, checkExistingIsGood)) // is realized platform - it returns true even if not good and waits to be repaired
				   || (checkAlsoForBuildingPhase && IsPlatformTile(true, true)); // is not realized platform - blueprint is marked as platform and method is going to return result only for good blueprints
		}

		/// <summary>
		/// Availability is judged relative to the source tile's region; a tile holding a region
		/// connector is passed to the controller as if separator terrain were allowed.
		/// </summary>
		public bool IsOnAvailableRegion(PCTerrainGridTile srcTile, bool checkCamps = false, bool allowSeparatorTerrain = false)
		{
			return TerrainRegionAvailabilityController.IsRegionAvailable(srcTile.RegionAvailabilityID, RegionAvailabilityID, checkCamps, allowSeparatorTerrain || HasRegionConnector(), ClosedTerrainID);
		}

		/// <summary>
		/// Closed-terrain state comes from the region controller for this tile's closed terrain ID.
		/// </summary>
		public bool IsInClosedTerrain()
		{
			return TerrainRegionAvailabilityController.IsTerrainClosed(ClosedTerrainID);
		}

		public bool IsHighRegionAvailable(bool isMovementCheck = true, bool isMovingBuildingCheck = false)
		{
			return TerrainRegionAvailabilityController.IsHighRegionAvailable(this, isMovementCheck, isMovingBuildingCheck);
		}

		/// <summary>
		/// Same as the overload above but without a source region; the region controller decides
		/// alone.
		/// </summary>
		public bool IsOnAvailableRegion(bool checkCamps = false, bool allowSeparatorTerrain = false)
		{
			return TerrainRegionAvailabilityController.IsRegionAvailable(RegionAvailabilityID, checkCamps, allowSeparatorTerrain || HasRegionConnector(), ClosedTerrainID);
		}

		/// <summary>
		/// Returns the override only for a road platform that has TilesTypeOverride and whose
		/// content is a road instance or a finished production command; otherwise null, and
		/// UpdatePositionAndDefinition falls back to the ground definition.
		/// </summary>
		public PCTileDefinitionAsset DefinitionAssetByConstructionForGameplay
		{
			get {
				PCTileDefinitionAsset definitionAsset = null;

				if (TryGetPlatformStructure(out PCStructureInstance platformStructure)) {
					PCLogisticRoad roadArchetype = platformStructure.GetBuildableArchetype() as PCLogisticRoad;
					if (roadArchetype != null && roadArchetype.TilesTypeOverride) {
						if (platformStructure.TryGetContent(out PCStructureContent structureContent)) {
							if (structureContent is PCLogisticRoadInstance || structureContent is PCConstructionProductionCycleCommand { IsProductionFinished: true }) {
								definitionAsset = roadArchetype.TilesTypeOverride.Asset;
							}
						}
					}
				}

				return definitionAsset;
			}
		}

		/// <summary>
		/// Unlike the gameplay getter it ignores construction progress, so any platform road with
		/// an override returns it.
		/// </summary>
		public PCTileDefinitionAsset DefinitionAssetByConstructionForHeight
		{
			get {
				if (TryGetPlatformStructure(out PCStructureInstance platformStructure)) {
					PCLogisticRoad roadArchetype = platformStructure.GetBuildableArchetype() as PCLogisticRoad;
					if (roadArchetype != null && roadArchetype.TilesTypeOverride) {
						return roadArchetype.TilesTypeOverride.Asset;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Raises EventFocusCameraOnTileBillboardPosition with this tile; with no subscribers
		/// nothing happens.
		/// </summary>
		public void RequestFocusOnLocation()
		{
			EventFocusCameraOnTileBillboardPosition?.Invoke(this);
		}

		public event Action<PCTerrainGridTile> EventFocusCameraOnTileBillboardPosition;

		// If archetype is null then will check tile without platform and structure context
		public bool IsAvailableForNewContent(IVisibleArchetype objectArchetype = null, bool shouldSwapSlotSize = false, bool canFixRotation = false, bool ignoreAngleToFlatGround = false, bool ignoreResourceCenterCheck = false, bool checkRegionAvailability = false, bool isCurrentSelection = false, bool checkCamps = false, PCTilesDefinitionsGroupInstance requiredGroup = null, PCTerrainGridSelectionStatusCollection selectionStatusCollection = null, bool ignoreStructures = false, bool isPathFindCheckingForRoad = false, bool withWarning = false, ConstructionRequestsReceiversChecker constructionRequestsReceiversChecker = null)
		{
			bool objectArchetypeExist = objectArchetype != null;
			// Only archetypes whose visible type is Structure are treated as buildable;
			// decorations and deposits leave this null.
			IBuildableArchetype buildableArchetype = objectArchetypeExist && objectArchetype.GetVisibleObjectType() == EVisibleObjectType.Structure ? (IBuildableArchetype)objectArchetype : null;
			bool objectArchetypeIsRoad = false;
			PCLogisticRoad roadArchetype = null;
			if (objectArchetype is PCLogisticRoad foundRoadArchetype) {
				objectArchetypeIsRoad = true;
				roadArchetype = foundRoadArchetype;
			}

			// When an arch test controller exists, the tile-type and deposit requirement checks
			// are skipped, and decorations also skip the occupancy block.
			bool isArchTest = !PCArchTestController.Instance.SafeIsUnityNull();
			bool checkingArchTest = isPathFindCheckingForRoad;

			PCBuilding buildableBuilding = buildableArchetype as PCBuilding;
			bool isScavengerCamp = buildableBuilding != null && buildableBuilding.IsScavengeCamp();

			bool regionAvailabilityFailed = false;

			// Sets regionAvailabilityFailed instead of returning a value, so the outer method and
			// CheckIsWarehouseInRange share one flag.
			void PerformCheckRegionAvailability()
			{
				PCBuilding checkedBuilding = buildableArchetype as PCBuilding;
				// True for null archetypes and for anything that is not a building allowing high
				// terrain, so those fail whenever the high region is not available.
				bool cannotBeBuildAtHighTerrain = !(checkedBuilding != null && checkedBuilding.CanBeBuildAtHighTerrain());
				// The second clause rejects a scavenger camp on rooftop ground while the climbing
				// perk is still locked.
				if ((cannotBeBuildAtHighTerrain && IsHighRegionAvailable(false) == false)
					|| (isScavengerCamp && GroundDefinitionAsset == PCTilesDefinitionsManager.RoofTopTileDefinitionAsset && TechTreeManager.GetState().ScavengerCampClimbingPerk.IsLocked())) {
					if (withWarning && !LogisticManager.IsRoadDeconstructionModeEnabled) {
						PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_BuildUnavailableTerrain, PCTerrainGridSelectionStatus.StatusType.Other);
					}
					regionAvailabilityFailed = true;
					return;
				}

				//special check for scavenger camp
				if (isScavengerCamp) {
					//different check for scavenger camp - special swimming platforms allows the expedition without the outside region connections
					if (TerrainRegionAvailabilityController.IsSwimmingScavengerCampAvailable == false) {
						// Allows separator terrain, and the camp check matters only when swimming
						// camps are not available.
						if (IsOnAvailableRegion(checkCamps, true) == false) {
							if (withWarning) {
								PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.RADIOPANEL_ExpeditionWarning_NoBuoyantSC, PCTerrainGridSelectionStatus.StatusType.Other);
							}
							regionAvailabilityFailed = true;
						}
					}
				}
				//standard check
				else {
					// Region connector roads skip the island test below, since they join regions.
					bool objectArchetypeIsRegionsConnector = buildableArchetype != null && objectArchetypeIsRoad && buildableArchetype.GetStructureType() == EStructureType.Road && roadArchetype.IsRegionsConnector();

					// Plain roads on water need the shallow-water tech; the effective
					// DefinitionAsset is tested, so a finished platform's override can change the
					// answer.
					if (objectArchetypeIsRoad && !roadArchetype.IsPlatform() && !roadArchetype.IsWall() && DefinitionAsset.IsWater() && TechTreeManager.GetState().ShallowWaterRoad.IsLocked()) {
						if (withWarning) {
							PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_WrongTile, PCTerrainGridSelectionStatus.StatusType.Other);
						}
						regionAvailabilityFailed = true;
					}
					else if (objectArchetypeIsRegionsConnector == false && IsOnAvailableRegion(checkCamps, true) == false) {
						// The island warning is shown only for the current selection and only when
						// the tile has a nonzero region ID.
						if (withWarning && (isCurrentSelection && RegionAvailabilityID != default)) {
							PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_IslandUnavailable, PCTerrainGridSelectionStatus.StatusType.Other);
						}
						regionAvailabilityFailed = true;
					}
					else if (isArchTest && PCArchTestController.Instance.IgnoreWarehouseConnection) {
						if (objectArchetype is IVisibleDecoration && Content.VisibleDecoration != null) {
							regionAvailabilityFailed = true;
						}
					}
					else if (regionAvailabilityFailed == false) {
						// Reached only when every earlier region test passed, so the warehouse
						// range is the last region-related gate.
						CheckIsWarehouseInRange();
					}
				}
			}

			bool result_AngleToFlatGround = true;

			// Limits are tested from the general to the specific: the anything-allowed and
			// worker-walk limits apply to every query, then connectors use the bridge limit, other
			// roads the road limit, other structures the construction limit, logistic deposits the
			// road limit and other deposits the resource-area limit. Other archetype kinds face
			// only the first two.
			void CheckAngleToFlatGround()
			{
				if (AngleToFlatGround > TerrainGridManager.MaxGroundsAngleAllowingForAnything) {
					result_AngleToFlatGround = false;
					return;
				}

				if (AngleToFlatGround > TerrainGridManager.MaxGroundsAngleAllowingWorkersWalk) {
					result_AngleToFlatGround = false;
					return;
				}

				if (objectArchetypeExist) {
					if (buildableArchetype != null) {
						if (objectArchetypeIsRoad && (buildableArchetype.GetStructureType() == EStructureType.Road || buildableArchetype.GetStructureType() == EStructureType.RoadBuildCommand)) {
							if (roadArchetype.IsRegionsConnector()) {
								if (AngleToFlatGround > TerrainGridManager.MaxGroundsAngleAllowingBridges) {
									result_AngleToFlatGround = false;
									return;
								}
							}
							else {
								if (AngleToFlatGround > TerrainGridManager.MaxGroundsAngleAllowingRoads) {
									result_AngleToFlatGround = false;
									return;
								}
							}
						}
						else {
							if (AngleToFlatGround > TerrainGridManager.MaxGroundsAngleAllowingConstruction) {
								result_AngleToFlatGround = false;
								return;
							}
						}
					}
					else {
						if (objectArchetype.GetVisibleObjectType() == EVisibleObjectType.ResourceDeposit) {
							if (objectArchetype is PCResourceDeposit objectAsResourceDeposit && objectAsResourceDeposit.DefaultBuilding && objectAsResourceDeposit.DefaultBuilding.IsLogisticCategory()) {
								if (AngleToFlatGround > TerrainGridManager.MaxGroundsAngleAllowingRoads) {
									result_AngleToFlatGround = false;
									return;
								}
							}
							else {
								if (AngleToFlatGround > TerrainGridManager.MaxGroundsAngleAllowingResourcesArea) {
									result_AngleToFlatGround = false;
								}
							}
						}
					}
				}
			}

			// Skipped for path finding and scavenger camps. A prepared checker answers from its
			// precomputed receiver list; without one every receiver of the section's construction
			// requests manager is scanned.
			void CheckIsWarehouseInRange()
			{
				if (isPathFindCheckingForRoad)
				{
					return;
				}

				if (isScavengerCamp)
				{
					return;
				}

				if (regionAvailabilityFailed == false) {
					bool isInRangeOfAnyWarehouse = false;
					if (constructionRequestsReceiversChecker == null) {
						isInRangeOfAnyWarehouse = ConstructionRequestsReceiversChecker.CheckTile(this, ConstructionRequestsManager.Receivers);
					}
					else {
						isInRangeOfAnyWarehouse = constructionRequestsReceiversChecker.CheckTile(this);
					}

					if (isInRangeOfAnyWarehouse == false) {
						if (isCurrentSelection && withWarning) {
							PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_NoWarehouseInRange, PCTerrainGridSelectionStatus.StatusType.NoWarehouseInRange);
						}
						regionAvailabilityFailed = true;
					}
				}
			}

			// Scavenger camps are checked against closed terrain even when checkRegionAvailability
			// is false.
			bool checkTerrainClosed = checkRegionAvailability || isScavengerCamp;
			if (checkTerrainClosed && TerrainRegionAvailabilityController.IsTerrainClosed(ClosedTerrainID)) {
				if (withWarning) {
					PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_AreaInaccessible_Notification, PCTerrainGridSelectionStatus.StatusType.Other);
				}
				regionAvailabilityFailed = true;
			}

			if (checkRegionAvailability && regionAvailabilityFailed == false) {
				PerformCheckRegionAvailability();
				// The non-short-circuit & evaluates both operands but gives the same result as &&.
				if (regionAvailabilityFailed & checkingArchTest) {
					return false;
				}
			}

			bool result_GoodRegion = !regionAvailabilityFailed;

			bool result_TileDefinition = true;
			// The effective DefinitionAsset must belong to the required group; the warning is
			// suppressed for buildings tied to a resource deposit, yet the check still fails.
			if (isArchTest == false && requiredGroup != null && requiredGroup.ContainsTileDefinition(DefinitionAsset) == false) {
				//exception for destruction in resources area
				bool isResourceCategory = buildableBuilding != null && buildableBuilding.ResourceDeposit;
				if (withWarning && !isResourceCategory && isCurrentSelection) {
					PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_WrongTile, PCTerrainGridSelectionStatus.StatusType.Other);
				}
				result_TileDefinition = false;

				if (!result_TileDefinition & checkingArchTest) {
					return false;
				}
			}

			// With ignoreAngleToFlatGround the slope result stays true.
			result_AngleToFlatGround = true;
			if (ignoreAngleToFlatGround == false) {
				CheckAngleToFlatGround();
				if (!result_AngleToFlatGround & checkingArchTest) {
					return false;
				}
			}

			bool result_NotSomeResource = true;
			if (isArchTest == false && buildableArchetype != null && buildableArchetype.GetStructureType() == EStructureType.Building) {
				// Constructable buildings that need a deposit fail on tiles without a live
				// resource.
				if (objectArchetype is PCBuilding building && building.RequireResourceDeposit && building.IsConstructable() && Content.IsSomeResource() == false) {
					result_NotSomeResource = false;
				}
				if (!result_NotSomeResource & checkingArchTest) {
					return false;
				}
			}

			// Written inside CheckForStructure and read later by CheckForAutoCollectableResource,
			// so the structure check must run before the resource check.
			bool isAutoCollectableResource = false;

			if (isArchTest == false || !(objectArchetype is IVisibleDecoration)) {
				bool objectArchetypeIsPlatform = false;

				// Path finding reads the cached IsStructure flag; other queries ask the live slot,
				// which also drops disposed structures.
				bool isSomeStructureCheckForPlatform = ignoreStructures == false && (isPathFindCheckingForRoad ? Content.IsStructure : Content.IsSomeStructure());

				PCStructureInstance structureInstance = isSomeStructureCheckForPlatform ? Content.GetStructure() : null;

				// True when the existing structure may give way: a building marked destructible by
				// other constructions, an auto-collectable deposit building, or a bridge under a
				// new platform. Otherwise this must be the structure's center tile, the structure
				// must accept adaptation or upgrade, and for non-square archetypes the rotation
				// must match unless canFixRotation is set.
				bool CheckForStructure()
				{
					if (objectArchetype == null) return false;
					if (objectArchetype.GetVisibleObjectType() != EVisibleObjectType.Structure) return false;

					if (structureInstance.SafeIsUnityNull()) return false;

					PCBuilding contentBuilding = structureInstance.GetBuildableArchetype() as PCBuilding;
					bool isDestructable = false;
					if (contentBuilding.SafeIsUnityNull() == false) {
						isDestructable = contentBuilding.Asset.Data.DestructableByOtherConstructions;
						// Auto-collectable needs an auto-collect building whose deposit is absent
						// or unlocked, a new archetype that is not a deposit-requiring building,
						// and a new archetype that does not report CanBuildNow as false; a null
						// buildable archetype passes that last test.
						isAutoCollectableResource = contentBuilding.IsAutoCollectableDepositBuilding && (!contentBuilding.ResourceDeposit || contentBuilding.ResourceDeposit.IsLocked() == false) && (buildableArchetype is not PCBuilding requiredDepositBuilding || requiredDepositBuilding.Asset.Data.DepositRequired == false) && buildableArchetype?.CanBuildNow() != false;
					}
					else {
						PCLogisticRoad roadContentArchetype = structureInstance.GetBuildableArchetype() as PCLogisticRoad;
						if (roadContentArchetype.SafeIsUnityNull() == false) {
							// objectArchetypeIsPlatform is captured from the enclosing method and
							// is set in the platform branch below before this function is called.
							isDestructable = objectArchetypeIsPlatform && roadContentArchetype.IsBridge();
						}
					}

					if (isDestructable == false && isAutoCollectableResource == false) {
						if (structureInstance.CenterTile != this) {
							return false;
						}

						if (structureInstance.CanAdaptOrUpgradeStructure((IBuildableArchetype)objectArchetype, false) == false) {
							return false;
						}

						if (canFixRotation == false && objectArchetype.GetWidth() != objectArchetype.GetLength() && PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(structureInstance.RotationIndex) != shouldSwapSlotSize)   {
							return false;
						}
					}

					return true;
				}
				
				bool isSomePlatformStructure = Content.IsSomePlatformStructure();
				
				if (objectArchetypeIsRoad) {
					//Platform special cases
					if ((isPathFindCheckingForRoad == false || Content.IsPlatform) && roadArchetype.IsPlatform()) {
						objectArchetypeIsPlatform = true;
	
						if (isSomeStructureCheckForPlatform) {
							// An existing structure under a new platform must be a bridge road;
							// anything else rejects at once, without a warning.
							if (!(structureInstance.GetBuildableArchetype() is PCLogisticRoad structureRoadArchetype) || structureRoadArchetype.IsBridge() == false) {
								return false;
							}
						}
	
						// Uses only grounds in available regions, so a platform must lie within
						// reach of such an edge.
						if (IsEnoughCloseToGroundEdgeForPlatform(false) == false) {
							if (withWarning) {
								PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_PlatformCantBeBuilt_Warning_TooFar, PCTerrainGridSelectionStatus.StatusType.Other);
							}
							return false;
						}
	
						// The chosen-road flag turns on building-phase mode, so neighbouring tiles
						// marked for the same road count as connections.
						if (IsAtLeastOneGroundOrPlatformNeighbor(LogisticManager.HasChosenLogisticRoadToBuild, true) == false) {
							if (withWarning) {
								PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_PlatformCantBeBuilt_Warning_NoConnection, PCTerrainGridSelectionStatus.StatusType.Other);
							}
							return false;
						}
					}
					//this helps with one platform selection which is wider than replaced one platform with multiple platforms
					//(or removing platforms directly with destruction command or by keeping the SHIFT button pressed mode)
					else if (isCurrentSelection && ignoreResourceCenterCheck && ignoreStructures == false && isSomePlatformStructure) {
						return false;
					}
				}

				// An existing platform that is unfinished or being deconstructed blocks new
				// content, except during path finding.
				if (isPathFindCheckingForRoad == false && isSomePlatformStructure && IsPlatformTile(false, true) == false) {
					return false;
				}

				if (isSomeStructureCheckForPlatform && CheckForStructure() == false) {
					if (selectionStatusCollection != null && withWarning) {
						PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_WrongTile, PCTerrainGridSelectionStatus.StatusType.Other);
					}

					return false;
				}
			}

			// Occupancy failures above return before this, so the collected region, tile-type,
			// slope and resource results are combined only when occupancy passed.
			if (!(result_GoodRegion && result_TileDefinition && result_AngleToFlatGround && result_NotSomeResource)) {
				return false;
			}

			if (Content.IsSomeResource() && CheckForAutoCollectableResource() == false) {
				if (selectionStatusCollection != null && withWarning) {
					PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_WrongTile, PCTerrainGridSelectionStatus.StatusType.Other);
				}
				return false;
			}

			return true;

			// Needs a live deposit and a structure archetype. The center-tile test is skipped with
			// ignoreResourceCenterCheck or for auto-collectable content, and auto-collectable
			// content also skips the placement and rotation tests.
			bool CheckForAutoCollectableResource()
			{
				PCResourceDepositInstance tileResource = Content.GetResource();
				if (tileResource.SafeIsUnityNull()) {
					return false;
				}

				if (objectArchetype == null || objectArchetype.GetVisibleObjectType() != EVisibleObjectType.Structure) {
					return false;
				}

				if (ignoreResourceCenterCheck == false && isAutoCollectableResource == false)
				{
					if (tileResource.GetStructureInstance().CenterTile != this) {
						return false;
					}
				}

				if (isAutoCollectableResource == false)
				{
					if (tileResource.CanPlaceStructure((IBuildableArchetype)objectArchetype) == false)
					{
						return false;
					}

					if (canFixRotation == false) {
						if (objectArchetype.GetWidth() != objectArchetype.GetLength()) {
							if (PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(tileResource.GetStructureInstance().RotationIndex) != shouldSwapSlotSize) {
								return false;
							}
						}
					}
				}

				return true;
			}
		}


		/// <summary>
		/// Should be used after MarkTileInBuildingPhase
		/// </summary>
		public bool IsAtLeastOneGroundOrPlatformNeighbor(bool checkForBuildingPhase, bool checkIsGood)
		{
			// Only the four edge neighbours count; null entries at the grid border are skipped, so
			// an isolated tile returns false.
			foreach (PCTerrainGridTile neighborTile in GetNeighborTiles((-1, 0), (1, 0), (0, -1), (0, 1))) {
				if (neighborTile != null) {
					if (neighborTile.IsGroundOrPlatformTile(checkForBuildingPhase, checkIsGood)) {
						return true;
					}
				}
			}

			return false;
		}

		public bool IsGroundOrPlatformTile(bool checkForBuildingPhase, bool checkIsGood)
		{
			return IsGroundUnder()
				   || IsPlatformTile(checkForBuildingPhase, checkIsGood);
		}

		/// <summary>
		/// Looks only at the terrain definition, so a platform on water does not count as ground.
		/// </summary>
		public bool IsGroundUnder()
		{
			return !GroundDefinitionAsset.IsWater();
		}

		/// <summary>
		/// True while the platform's content is a construction or dismantle command that has not
		/// finished.
		/// </summary>
		public bool IsPlatformDuringBuilding()
		{
			if (TryGetPlatformStructure(out PCStructureInstance platformStructure)) {
				if (platformStructure.GetStructureContent() is PCConstructionProductionCycleCommand constructionOrDismantle) {
					return !constructionOrDismantle.IsProductionFinished;
				}
			}

			return false;
		}

		/// <summary>
		/// Same lazy ValueAtFrameCacheData pattern as the wrapper above, around
		/// CheckIsGoodPlatformBlueprint.
		/// </summary>
		private ValueAtFrameCacheData<bool> IsGoodPlatformBlueprint_AtFrameCacheData => _IsGoodPlatformBlueprint_AtFrameCacheData ?? (_IsGoodPlatformBlueprint_AtFrameCacheData = new ValueAtFrameCacheData<bool>(CheckIsGoodPlatformBlueprint));
		private ValueAtFrameCacheData<bool> _IsGoodPlatformBlueprint_AtFrameCacheData;

		public bool CheckIsGoodPlatformBlueprint_AtCurrentFrame()
		{
			return IsGoodPlatformBlueprint_AtFrameCacheData.CheckAndUpdateExist();
		}

		/// <summary>
		/// Only good blueprints for platform
		/// </summary>
		public bool CheckIsGoodPlatformBlueprint()
		{
			// Building-phase mode with the good check: any platform structure already present
			// counts, and otherwise a good building-phase mark while a road is chosen.
			return IsPlatformTile(true, true);
		}

        private ValueAtFrameCacheData<bool> ExistPlatformInAnyCondition_AtFrameCacheData => _ExistPlatformInAnyCondition_AtFrameCacheData ?? (_ExistPlatformInAnyCondition_AtFrameCacheData = new ValueAtFrameCacheData<bool>(CheckExistPlatformInAnyCondition));
        private ValueAtFrameCacheData<bool> _ExistPlatformInAnyCondition_AtFrameCacheData;

        public bool CheckExistPlatformInAnyCondition_AtCurrentFrame()
        {
            return ExistPlatformInAnyCondition_AtFrameCacheData.CheckAndUpdateExist();
        }

        /// <summary>
        /// Indicates if tile is a platform in any condition - blueprint, under construction, under repair, good or not
        /// </summary>
        public bool CheckExistPlatformInAnyCondition()
        {
            return IsPlatformTile(false, false);
        }



		/// <summary>
		/// Building-phase mode counts any platform structure and then the building-phase mark.
		/// Otherwise, with checkIsGood only a road instance or finished production command counts;
		/// without it any platform counts except one under a deconstruction command. Other content
		/// under checkIsGood falls through to false.
		/// </summary>
		public bool IsPlatformTile(bool checkForBuildingPhase = false, bool checkIsGood = false)
		{
			if (checkForBuildingPhase) {
				if (Content.IsSomePlatformStructure()) {
					return true;
				}

				return WillBePlatformBecauseDuringBuilding(checkIsGood);
			}
			else {
				if (TryGetPlatformStructure(out PCStructureInstance platformStructure)) {
					if (checkIsGood) {
						if (platformStructure.GetStructureContent() is PCLogisticRoadInstance) {
							return true;
						}
						else if (platformStructure.GetStructureContent() is PCConstructionProductionCycleCommand { IsProductionFinished: true }) {
							return true;
						}
					}
					else {
						if (platformStructure.GetStructureContent() is PCDeconstructionCommand) {
							return false;
						}
						else {
							return true;
						}
					}
				}

				return false;
			}
		}



		public bool CheckWillBeGoodPlatformBecauseDuringBuilding()
		{
			return WillBePlatformBecauseDuringBuilding(true);
		}

		/// <summary>
		/// Needs a chosen road in the logistic manager and a marked tile; when checkIsGood is set
		/// the mark must also be good.
		/// </summary>
		public bool WillBePlatformBecauseDuringBuilding(bool checkIsGood)
		{
			return LogisticManager.HasChosenLogisticRoadToBuild &&
				   IsTileMarkedInBuildingPhase &&
				   (checkIsGood == false || TileMarkedInBuildingPhaseIsGood);
		}

		/// <summary>
		/// A resource is notified through its structure instance; each present slot is notified
		/// before subscribers of EventContentChanged run.
		/// </summary>
		public void OnTilesContentChanged()
		{
			if (Content.IsSomeResource()) {
				Content.GetResource().GetStructureInstance().OnTilesContentChanged();
			}

			if (Content.IsSomeStructure()) {
				Content.GetStructure().OnTilesContentChanged();
			}

			if (Content.IsSomePlatformStructure()) {
				Content.GetPlatformStructure().OnTilesContentChanged();
			}

			EventContentChanged?.Invoke(this);
		}

		public bool TryGetStructure(out PCStructureInstance structureInstance)
		{
			if (Content.IsSomeStructure()) {
				structureInstance = Content.GetStructure();
				return true;
			}
			structureInstance = null;
			return false;
		}

		/// <summary>
		/// Content is null only after Dispose, which is reported as an error instead of throwing.
		/// </summary>
		public bool TryGetPlatformStructure(out PCStructureInstance structureInstance)
		{
			if (Content != null) {
				if (Content.IsSomePlatformStructure()) {
					structureInstance = Content.GetPlatformStructure();
					return true;
				}
			}
			else {
				Debug.LogError("Content is null! Can not get platform structure.");
			}

			structureInstance = null;
			return false;
		}

		/// <summary>
		/// Tri-state cache: -1 unknown, 0 not close, 1 close, with the frame it was computed on.
		/// </summary>
		[JsonIgnore] private int _IsEnoughCloseToAvailableGroundEdgeForPlatform = -1;
		[JsonIgnore] private int _IsEnoughCloseToAvailableGroundEdgeForPlatformCheckedAtFrame = -1;

		/// <summary>
		/// The cached answer is reused until a ground change at or after its frame. Otherwise the
		/// tile itself is tested, then tiles within MaxPlatformLength + 0.5 of GlobalIndexVector,
		/// e.g. radius 4.5 for a length of 4. The value is set to 0 before the scan so only a
		/// callback hit raises it to 1.
		/// </summary>
		public bool IsEnoughCloseToGroundEdgeForPlatform(bool allowUnavailableGrounds = false)
		{
			_IsEnoughCloseToAvailableGroundEdgeForPlatform_AlowUnavailableGrounds = allowUnavailableGrounds;

			TryResetIsEnoughCloseToAvailableGroundEdgeForPlatform();

			if (_IsEnoughCloseToAvailableGroundEdgeForPlatform != -1) {

				return _IsEnoughCloseToAvailableGroundEdgeForPlatform == 1;
			}

			_IsEnoughCloseToAvailableGroundEdgeForPlatform = 0;
			_IsEnoughCloseToAvailableGroundEdgeForPlatformCheckedAtFrame = Time.frameCount;

			if (IsEnoughCloseToGroundEdgeForPlatform_CheckTileFor(this) == false) {
				GridController.GetTilesInRangeCollection((Defaults.Data.MaxPlatformLength + 0.5f), GlobalIndexVector, 0, IsEnoughCloseToGroundEdgeForPlatform_CheckTileFor, true);
			}

			return _IsEnoughCloseToAvailableGroundEdgeForPlatform == 1;
		}

		/// <summary>
		/// Sets the cache to 1 on the first ground edge and returns true for that tile, false
		/// otherwise.
		/// </summary>
		private bool IsEnoughCloseToGroundEdgeForPlatform_CheckTileFor(PCTerrainGridTile tile)
		{
			if (CheckIsTileGroundEdgeForPlatform(tile, _IsEnoughCloseToAvailableGroundEdgeForPlatform_AlowUnavailableGrounds)) {
				_IsEnoughCloseToAvailableGroundEdgeForPlatform = 1;
				return true;
			}
			else {
				return false;
			}
		}

		/// <summary>
		/// Keeps the cache only when the last ground change came before it was computed; e.g.
		/// computed at frame 100 with a change at 99 it is kept, with a change at 100 or later it
		/// is cleared.
		/// </summary>
		private void TryResetIsEnoughCloseToAvailableGroundEdgeForPlatform()
		{
			if (_IsEnoughCloseToAvailableGroundEdgeForPlatform == -1) {
				return;
			}

			if (LastChangeOnGroundEdgeDoneAtFrame < _IsEnoughCloseToAvailableGroundEdgeForPlatformCheckedAtFrame) {
				return;
			}

			ResetIsEnoughCloseToAvailableGroundEdgeForPlatform();
		}

		private void ResetIsEnoughCloseToAvailableGroundEdgeForPlatform()
		{
			_IsEnoughCloseToAvailableGroundEdgeForPlatform = -1;
		}

		/// <summary>
		/// A ground edge is non-water terrain and, unless unavailable grounds are allowed, in an
		/// available region.
		/// </summary>
		private bool CheckIsTileGroundEdgeForPlatform(PCTerrainGridTile tile, bool allowUnavailableGrounds)
		{
			if (tile.GroundDefinitionAsset.IsWater()) {
				return false;
			}

			if (allowUnavailableGrounds == false) {
				if (tile.IsOnAvailableRegion() == false) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// The neighbour may be null at the grid border, which gives false.
		/// </summary>
		public bool CheckPlatformCanHaveLadderToNeighborTileByOffset(int offsetX, int offsetY)
		{
			return CheckPlatformCanHaveLadderToNeighborTile(GetNeighborTile(offsetX, offsetY));
		}

		/// <summary>
		/// Decides whether a ladder may join this tile and a neighbour. It rejects null, the same
		/// tile and height steps workers can walk. A ladder is possible between two platforms, or
		/// where ground types differ and the neighbour's high region allows moving buildings.
		/// During updates an existing ladder is kept; otherwise the tiles within two steps are
		/// searched and any ladder already reaching the neighbour's high region, or back into this
		/// region, gives false so only one ladder joins each pair of regions there.
		/// </summary>
		public bool CheckPlatformCanHaveLadderToNeighborTile(PCTerrainGridTile neighborTile, bool duringUpdatingTile = false)
		{
			if (neighborTile == null) {
				return false;
			}

			if (neighborTile._TileHashCode == _TileHashCode) {
				return false;
			}

			// Outside updates good blueprints also count as platforms; during updates only
			// existing platforms do.
			bool hasOrWillBeGoodAndMarkedPlatformAndMarked = !duringUpdatingTile;

            bool thisTileHasOrWillHaveGoodPlatform = false;
            bool neighborTileHasOrWillHaveGoodPlatform = false;
            if (hasOrWillBeGoodAndMarkedPlatformAndMarked)
			{
				thisTileHasOrWillHaveGoodPlatform = CheckExistPlatformInAnyCondition_Or_IsGoodBlueprint_AtCurrentFrame();
				neighborTileHasOrWillHaveGoodPlatform = neighborTile.CheckExistPlatformInAnyCondition_Or_IsGoodBlueprint_AtCurrentFrame();
			}
			else
			{
				//this is used during repairs after leg instantiation which does not assign platform heights directly
				thisTileHasOrWillHaveGoodPlatform = CheckExistPlatformInAnyCondition_AtCurrentFrame();
				neighborTileHasOrWillHaveGoodPlatform = neighborTile.CheckExistPlatformInAnyCondition_AtCurrentFrame();
			}


			float tileA_Height = GameplayHeight;

            // During updates platform tiles use the structure's visual height, since
            // GameplayHeight may not hold it yet.
            if (duringUpdatingTile && thisTileHasOrWillHaveGoodPlatform)
            {
				if (TryGetPlatformStructure(out PCStructureInstance platformStructure))
				{
                    tileA_Height = platformStructure.VisualPosition.y;
                }
            }

			float tileB_Height = neighborTile.GameplayHeight;
            if (duringUpdatingTile && neighborTileHasOrWillHaveGoodPlatform)
            {
				if (neighborTile.TryGetPlatformStructure(out PCStructureInstance platformStructure))
				{
					tileB_Height = platformStructure.VisualPosition.y;
                }
            }

			// E.g. heights 1.0 and 3.5 differ by 2.5; with a walk limit of 1 the step is too high,
			// so a ladder is considered.
			if (Math.Abs(tileB_Height - tileA_Height) <= TerrainGridManager.MaxHeightDifferenceAllowingWorkersWalk) {
				return false;
			}

			bool isLadder = false;

			if (thisTileHasOrWillHaveGoodPlatform && neighborTileHasOrWillHaveGoodPlatform) {
                isLadder = true;
			}
			else {
                // Tiles of the same ground type without platforms on both never get a ladder.
                if (GroundDefinitionAsset != neighborTile.GroundDefinitionAsset) {
					isLadder = neighborTile.IsHighRegionAvailable(true, true);
                }
			}

			if (isLadder) {
				if (duringUpdatingTile && HasOrWillHavePlatformWithLadderToNeighborTile(neighborTile)) {
					return true;
				}

				// The twelve tiles within two steps along the axes plus the four diagonals,
				// excluding this tile.
				IReadOnlyList<PCTerrainGridTile> twoTimesNeighborTiles = GridController.GetTilesByOffsets(
					this, 
					false,
					(-2, 0), (-1, 0), (1, 0), (2, 0), (0, -2), (0, -1), (0, 1), (0, 2),
					(-1, -1), (-1, 1), (1, 1), (1, -1)
				);


				int thisRegionAvailabilityID = RegionAvailabilityID;
				int neighborTileHighRegionAvailabilityID = neighborTile.HighRegionAvailabilityID;

				foreach (PCTerrainGridTile twoTimesNeighborTile in twoTimesNeighborTiles)
				{
					if (twoTimesNeighborTile.HasOrWillHavePlatformWithLadderToHighRegionID(neighborTileHighRegionAvailabilityID))
					{
						return false;
					}

					// A tile inside the neighbour's high region with a ladder down into this
					// tile's region also blocks a second ladder.
					if (twoTimesNeighborTile.RegionAvailabilityID == neighborTileHighRegionAvailabilityID && twoTimesNeighborTile.HasOrWillHavePlatformWithLadderToHighRegionID(thisRegionAvailabilityID))
					{
						return false;
					}
				}
				return true;
			}

			return false;
		}


		/// <summary>
		/// Null-safe and symmetric: either tile may hold the ladder record.
		/// </summary>
		public static bool IsOrWillBeLadderBetweenTiles(PCTerrainGridTile tileA, PCTerrainGridTile tileB)
		{
			if (!Exist(tileA) || !Exist(tileB)) {
				return false;
			}

			return tileA.HasOrWillHavePlatformWithLadderToNeighborTile(tileB) || tileB.HasOrWillHavePlatformWithLadderToNeighborTile(tileA);
		}

		/// <summary>
		/// An existing platform answers from its recorded connections; if both tiles already hold
		/// platforms and none is recorded, the answer is false. Otherwise a proposed link counts
		/// while this tile is a good building-phase platform.
		/// </summary>
		public bool HasOrWillHavePlatformWithLadderToNeighborTile(PCTerrainGridTile neighborTile)
		{
			if (!Exist(neighborTile)) {
				return false;
			}

			if (Content.IsPlatform) {
				if (TryGetPlatformStructure(out PCStructureInstance platformStructure)) {
					if (platformStructure.IsConnectedWithNeighborTileAtDifferentHeight(neighborTile)) {
						return true;
					}

					if (neighborTile.CheckExistPlatformInAnyCondition()) {
						return false;
					}
				}
			}

			return CheckWillBeGoodPlatformBecauseDuringBuilding() && HasProposedConnectionWithNeighborTileAtDifferentHeight(neighborTile);
		}

		/// <summary>
		/// Unlike the method above it has no null checks and ignores proposed links.
		/// </summary>
		public static bool IsLadderBetweenTiles(PCTerrainGridTile tileA, PCTerrainGridTile tileB)
		{
			return tileA.HasPlatformWithLadderToNeighborTile(tileB) || tileB.HasPlatformWithLadderToNeighborTile(tileA);
		}

		public bool HasPlatformWithLadderToNeighborTile(PCTerrainGridTile neighborTile)
		{
			if (TryGetPlatformStructure(out PCStructureInstance platformStructure)) {
				if (platformStructure.IsConnectedWithNeighborTileAtDifferentHeight(neighborTile)) {
					return true;
				}
			}

			return false;
		}

        /// <summary>
        /// Existing platform connections are checked first, then proposed links to tiles in that
        /// high region while this tile is a good building-phase platform.
        /// </summary>
        public bool HasOrWillHavePlatformWithLadderToHighRegionID(int highRegionID)
        {
            if (TryGetPlatformStructure(out PCStructureInstance platformStructure))
            {
	            if (platformStructure.IsConnectedWithHighRegionID(highRegionID))
	            {
		            return true;
	            }
            }

            return CheckWillBeGoodPlatformBecauseDuringBuilding() && HasProposedConnectionWithHighRegionID(highRegionID);
        }

		/// <summary>
		/// Neighbours may be null at the border; CheckPlatformCanHaveLadderToNeighborTile returns
		/// false for them. Each accepted link is written on both tiles.
		/// </summary>
		public void RefreshProposedConnectionsToNeighborTilesAtDifferentHeight()
		{
			foreach (PCTerrainGridTile otherTile in GetHorizontalAndVerticalNeighborTilesWithoutThis()) {
				if (CheckPlatformCanHaveLadderToNeighborTile(otherTile)) {
					ProposedConnectionsToNeighborTilesAtDifferentHeight.Add(otherTile);
					otherTile.ProposedConnectionsToNeighborTilesAtDifferentHeight.Add(this);
				}
			}
		}

		/// <summary>
		/// Tests Exist first so the set is not created just to answer no.
		/// </summary>
		public bool HasProposedConnectionWithNeighborTileAtDifferentHeight(PCTerrainGridTile neighborTile)
		{
			return ExistProposedConnectionsToNeighborTilesAtDifferentHeight && ProposedConnectionsToNeighborTilesAtDifferentHeight.Contains(neighborTile);
		}

        public bool HasProposedConnectionWithHighRegionID(int highRegionID)
        {
	        return ExistProposedConnectionsToNeighborTilesAtDifferentHeight && ProposedConnectionsToNeighborTilesAtDifferentHeight.Any(t => t.HighRegionAvailabilityID == highRegionID);
        }

		/// <summary>
		/// Uses the effective definition, so a platform override changes the answer;
		/// GroundIsDeepWater uses the terrain type.
		/// </summary>
		public bool IsDeepWater()
		{
			return DefinitionAsset.Data.Type == PCDataTilesTuple.EType.DeepWater;
		}

		public bool IsDeepWaterReachable()
		{
			return TerrainRegionAvailabilityController.IsDeepWaterReachable();
		}

		public bool IsShallowWater()
		{
			return DefinitionAsset.Data.Type == PCDataTilesTuple.EType.ShallowWater;
		}

		public bool GroundIsDeepWater()
		{
			return GroundDefinitionAsset.Data.Type == PCDataTilesTuple.EType.DeepWater;
		}

		/// <summary>
		/// A non-null target marks the tile and value says whether the placement is good. A bad
		/// mark removes this tile's proposed ladder links from both sides, which
		/// WillBePlatformBecauseDuringBuilding also stops honouring.
		/// </summary>
		public void MarkTileInBuildingPhase(object targetObject, bool value)
		{
			ObjectFromTileMarkedInBuildingPhase = targetObject;
			TileMarkedInBuildingPhaseIsGood = value;

			if (!value && ExistProposedConnectionsToNeighborTilesAtDifferentHeight) {
				foreach (PCTerrainGridTile proposedConnectionTile in ProposedConnectionsToNeighborTilesAtDifferentHeight) {
					proposedConnectionTile.ProposedConnectionsToNeighborTilesAtDifferentHeight.Remove(this);
				}

				ProposedConnectionsToNeighborTilesAtDifferentHeight.Clear();
			}
		}



		public bool IsTileMarkedInBuildingPhase => ObjectFromTileMarkedInBuildingPhase != null;
		public object ObjectFromTileMarkedInBuildingPhase { get; private set; }
		public bool TileMarkedInBuildingPhaseIsGood { get; private set; }

		/// <summary>
		/// The getter creates the set on first use; the Exist property tests without creating it.
		/// </summary>
		public HashSet<PCTerrainGridTile> ProposedConnectionsToNeighborTilesAtDifferentHeight => _ProposedConnectionsToNeighborTilesAtDifferentHeight ?? (_ProposedConnectionsToNeighborTilesAtDifferentHeight = new HashSet<PCTerrainGridTile>());
		public bool ExistProposedConnectionsToNeighborTilesAtDifferentHeight => _ProposedConnectionsToNeighborTilesAtDifferentHeight != null;

		//ALWAYS SET THIS VARIABLE BY METHOD
		private int _TileHashCode = -1;

		/// <summary>
		/// Returned by GetLogisticPosition, so warehouse distances are measured in global tile
		/// units.
		/// </summary>
		[SerializeField] public Vector2Int GlobalIndexVector = Vector2Int.zero;
		[JsonIgnore] private int _CachedIsHighRegionAvailableByIDFrame = -1;						

		/// <summary>
		/// -1 means the pixel was never written or was cleared; the color and alpha flag drive the
		/// checks in the update methods.
		/// </summary>
		[SerializeField] public int LastInteractionTextureUpdatedAtFrame = -1;
		[SerializeField] public Color LastInteractionTexturePixelColor = new Color(0, 0, 0, 0);
		[SerializeField] public bool LastInteractionTexturePixelColorAlphaIsZero = true;

		[JsonIgnore] public bool IsHighRegionAvailableByIDCached => _IsHighRegionAvailableByID_Cached;
		[JsonIgnore] public int CachedIsHighRegionAvailableByIDFrame => _CachedIsHighRegionAvailableByIDFrame;
		/// <summary>
		/// Callers pass the frame so readers can tell whether the cached flag is current.
		/// </summary>
		public void CacheIsHighRegionAvailable(bool value, int frame) {
			_IsHighRegionAvailableByID_Cached = value;
			_CachedIsHighRegionAvailableByIDFrame = frame;
		}
		
		public int RegionAvailabilityID => _RegionAvailabilityId;
		public int HighRegionAvailabilityID => _HighRegionAvailabilityID;
		public int ClosedTerrainID => _ClosedTerrainID;

		public PCCluster GetClusterOnTile()
		{
			return _LastClusterOnTile;
		}

		public void SetClusterOnTile(PCCluster cluster)
		{
			_LastClusterOnTile = cluster;
		}

		/// <summary>
		/// Goes through the grid controller singleton; the result may be null outside the grid.
		/// </summary>
		public PCTerrainGridTile GetNeighborTile(int offsetX, int offsetY)
		{
			return PCTerrainGridController.Instance.GetTileByOffset(this, offsetX, offsetY);
		}

		public PCTerrainGridTile[] GetAllNeighborTiles()
		{
			// The tile itself comes first at offset (0, 0), followed by the eight surrounding
			// tiles.
			return GetNeighborTiles((0, 0), (-1, 0), (1, 0), (0, -1), (0, 1), (-1, -1), (1, -1), (1, 1), (-1, 1));
		}

		public PCTerrainGridTile[] GetAllNeighborTilesWithoutThis()
		{
			return GetNeighborTiles((-1, 0), (1, 0), (0, -1), (0, 1), (-1, -1), (1, -1), (1, 1), (-1, 1));
		}

		public PCTerrainGridTile[] GetHorizontalAndVerticalNeighborTiles()
		{
			return GetNeighborTiles((0, 0), (-1, 0), (1, 0), (0, -1), (0, 1));
		}

		public PCTerrainGridTile[] GetHorizontalAndVerticalNeighborTilesWithoutThis()
		{
			return GetNeighborTiles((-1, 0), (1, 0), (0, -1), (0, 1));
		}

		/// <summary>
		/// The array has one entry per offset in the given order, with nulls where no tile exists.
		/// </summary>
		public PCTerrainGridTile[] GetNeighborTiles(params (int offsetX, int offsetY)[] offsets)
		{
			int offsets_Length = offsets.Length;
			PCTerrainGridTile[] neighborTiles = new PCTerrainGridTile[offsets_Length];

			for (int i = 0; i < offsets_Length; i++) {
				(int offsetX, int offsetY) = offsets[i];
				neighborTiles[i] = GetNeighborTile(offsetX, offsetY);
			}

			return neighborTiles;
		}

		public HashSet<PCClusterWall> ClusterWalls => _ClusterWalls ?? (_ClusterWalls = new HashSet<PCClusterWall>());
		public HashSet<WallBetweenTwoTilesStruct> ProposedClusterWalls => _ProposedClusterWalls ?? (_ProposedClusterWalls = new HashSet<WallBetweenTwoTilesStruct>());

		/// <summary>
		/// Static, so one call invalidates the ground-edge cache of every tile.
		/// </summary>
		public static void OnLastChangeOnGroundEdgeDoneAtFrame()
		{
			LastChangeOnGroundEdgeDoneAtFrame = Time.frameCount;
		}

		public ClusterHighlightTileCacheData ClusterHighlightCacheData => _ClusterHighlightCacheData ?? (_ClusterHighlightCacheData = new PCTerrainGridTile.ClusterHighlightTileCacheData());


		/// <summary>
		/// ExistVisibilityController and CurrentVisibility read through this getter, so they create
		/// the controller when it is absent.
		/// </summary>
		public PCTerrainGridTileVisibilityController VisibilityController => _VisibilityController ?? (_VisibilityController = new PCTerrainGridTileVisibilityController(this));

		public bool IsHiddenInFogOfWar => CurrentVisibility == PCTerrainGridTileVisibilityController.Visibility.Hidden;
		public bool IsNotHiddenInFogOfWar => CurrentVisibility != PCTerrainGridTileVisibilityController.Visibility.Hidden;

		/// <summary>
		/// Without a controller the tile counts as hidden.
		/// </summary>
		public PCTerrainGridTileVisibilityController.Visibility CurrentVisibility => ExistVisibilityController ? _VisibilityController.CurrentVisibility : PCTerrainGridTileVisibilityController.Visibility.Hidden;
		public bool ExistVisibilityController => VisibilityController != null;

		public void ResetLockPlatformEdgeSetByObject()
		{
			LockPlatformEdgeSetByObject_Component = null;
		}

		public void SetLockPlatformEdgeSetByObject(Component component, int frameTime)
		{
			LockPlatformEdgeSetByObject_Component = component;
		}

		public bool WasLatelyUpdateInteractionPixelForTileAtFrame(int currentFrame)
		{
			return this.LastInteractionTextureUpdatedAtFrame == currentFrame;
		}

		public bool WasLatelyUpdateInteractionPixelForTile()
		{
			return WasLatelyUpdateInteractionPixelForTileAtFrame(Time.frameCount);
		}

		/// <summary>
		/// True when the section is about to clear its selection texture or this pixel was not
		/// written in the current frame.
		/// </summary>
		public bool CanUpdateInteractionPixelForTile()
		{
			return ParentSection.InteractionTextureForSelectionReadyToClear || !WasLatelyUpdateInteractionPixelForTile();
		}

		public bool CanUpdateInteractionPixelForTileAtFrame(int currentFrame)
		{
			return ParentSection.InteractionTextureForSelectionReadyToClear || !WasLatelyUpdateInteractionPixelForTileAtFrame(currentFrame);
		}

		public bool TryUpdateInteractionPixel(Color color, bool checkWasReadyToClear = false, bool checkIsClear = false)
		{
			return TryUpdateInteractionPixel(color, checkWasReadyToClear, checkIsClear, Time.frameCount);
		}

		/// <summary>
		/// checkIsClear writes only over a transparent pixel and checkWasReadyToClear writes only
		/// when the section is not pending a clear. Either way the section's ready-to-clear flag is
		/// reset afterwards.
		/// </summary>
		public bool TryUpdateInteractionPixel(Color color, bool checkWasReadyToClear, bool checkIsClear, int currentFrame)
		{
			bool isChanged = false;

			PCTerrainGridSectionController section = ParentSection;

			if (!checkIsClear || LastInteractionTexturePixelColorAlphaIsZero) {
				if (!checkWasReadyToClear || !section.InteractionTextureForSelectionReadyToClear) {
					isChanged = TryChangeInteractionPixelColor(color, currentFrame);
				}
			}

			section.InteractionTextureForSelectionReadyToClear = false;

			return isChanged;
		}

        /// <summary>
        /// Both checks of TryUpdateInteractionPixel forced on, with the color from the cluster
        /// highlight cache.
        /// </summary>
        public bool TryUpdateClusterInteractionPixelWithAllChecks(int currentFrame)
        {
	        bool isChanged = false;

	        PCTerrainGridSectionController section = ParentSection;

	        if (LastInteractionTexturePixelColorAlphaIsZero) {
		        if (!section.InteractionTextureForSelectionReadyToClear) {
			        isChanged = TryChangeInteractionPixelColor(ClusterHighlightCacheData.InteractionPixelColor, currentFrame);
		        }
	        }

	        section.InteractionTextureForSelectionReadyToClear = false;

	        return isChanged;
		}
        
		/// <summary>
		/// Returns false when all four channels are almost equal. Otherwise the section is told
		/// before and after the change, and the tile joins the section's selection pixel set for
		/// later clearing.
		/// </summary>
		private bool TryChangeInteractionPixelColor(Color color, int currentFrame)
		{
			Color pixelColorBeforeChange = this.LastInteractionTexturePixelColor;

			if (
				pixelColorBeforeChange.a.IsAlmostEqual(color.a) &&
				pixelColorBeforeChange.r.IsAlmostEqual(color.r) &&
				pixelColorBeforeChange.g.IsAlmostEqual(color.g) &&
				pixelColorBeforeChange.b.IsAlmostEqual(color.b)
				)
			{
				return false;
			}

			ChangeInteractionPixelColor();

			return true;

			void ChangeInteractionPixelColor()
			{
				PCTerrainGridSectionController sectionController = ParentSection;

				sectionController.OnInteractionTextureWillBeChanged();

				this.LastInteractionTexturePixelColor = color;
				this.LastInteractionTexturePixelColorAlphaIsZero = color.a.IsAlmostZero();
				this.LastInteractionTextureUpdatedAtFrame = currentFrame;

				sectionController.OnInteractionTextureChanged();
				sectionController.InteractionTexturePixelsForSelection.Add(this);
			}
		}

		public static readonly Color ClearColor = new Color(0, 0, 0, 0);

		/// <summary>
		/// Returns false when the pixel is already in its cleared state.
		/// </summary>
		public bool TryClearInteractionPixel()
		{
			if (LastInteractionTextureUpdatedAtFrame == -1) {
				return false;
			}

			ClearInteractionPixel();
			return true;
		}

		public void ClearInteractionPixel()
		{
			// Row-major index; e.g. with 32 tiles per row local (5, 2) is 2 * 32 + 5 = 69. This
			// writes the cache directly, without the notifications used by
			// TryChangeInteractionPixelColor.
			ParentSection.InteractionTextureArrayCache[(LocalIndex_Y * ParentSection.TilesCountX) + LocalIndex_X] = ClearColor;
			this.LastInteractionTexturePixelColor = ClearColor;
			this.LastInteractionTexturePixelColorAlphaIsZero = true;
			this.LastInteractionTextureUpdatedAtFrame = -1;
			this.HighlightedByEditingMode = EHighlightByEditingModeType.None;
		}


		[JsonIgnoreSerialization]
		public class ClusterHighlightTileCacheData
		{
			public int AllClusterTilesInRange_IsInStamp;
			public int ClusterBitMaskFrame;
			public int ClusterBitMask;
			public Color InteractionPixelColor;
		}

		[JsonIgnoreSerialization]
		[Serializable]
		public class TileContentData
		{
			private PCTerrainGridTile Tile;

			/// <summary>
			/// Must run before any other member, since every slot is created here; structure and
			/// platform get separate TileStructureData instances.
			/// </summary>
			public void Initialize(PCTerrainGridTile tile)
			{
				this.Tile = tile;
				this.TileResource = new TileResourceData();
				TileResource.Initialize(this);
				this.TileStructure = new TileStructureData();
				TileStructure.Initialize(this);
				this.TilePlatformStructure = new TileStructureData();
				TilePlatformStructure.Initialize(this);
			}




			public PCTerrainGridTile.TileResourceData TileResource;
			public PCTerrainGridTile.TileStructureData TileStructure;
			public PCTerrainGridTile.TileStructureData TilePlatformStructure;
			public IVisibleDecoration VisibleDecoration;

			public bool IsStructureOrPlatform;
			public bool IsResource;
			public bool IsStructure;
			public bool IsPlatform;
			public bool IsRegionConnector;

			/// <summary>
			/// Connector structures are platforms here; IsRegionConnector is the flag that also
			/// checks the road type.
			/// </summary>
			public bool IsSomeConnectorStructure()
			{
				return IsSomePlatformStructure();
			}

			public void SetResource(PCResourceDepositInstance resourceDeposit)
			{
				TileResource.Setup(resourceDeposit);

				UpdateIsResource();
			}

			public bool IsSomeResource()
			{
				return TileResource.IsSomething(true);
			}

			public PCResourceDepositInstance GetResource()
			{
				return TileResource.ResourceDeposit;
			}

			public PCTerrainGridTile GetResourceDepositCenterTile()
			{
				return TileResource.GetCenterTile();
			}

			public PCTerrainGridTile GetResourceDepositBottomLeftTile()
			{
				return TileResource.GetBottomLeftTile();
			}

			public PCTerrainGridTile GetResourceDepositTopRightTile()
			{
				return TileResource.GetTopRightTile();
			}

			public PCWorldObjectGridCoords GetResourceDepositGridCoords()
			{
				return TileResource.GetGridCoords();
			}

			public void ClearDisposedTileResource()
			{
				UpdateIsResource();
			}

			public int GetResourceDepositSlotsXInWorld()
			{
				return TileResource.GetSlotsXInWorld();
			}

			public int GetResourceDepositSlotsYInWorld()
			{
				return TileResource.GetSlotsYInWorld();
			}

			public bool ShouldSwapSlotSizeBecauseOfResourceDepositRotation()
			{
				return TileResource.GetShouldSwapSlotSizeBecauseOfRotation();
			}

			/// <summary>
			/// Updates the slot first so the flags are computed from the new structure.
			/// </summary>
			public void SetStructure(PCStructureInstance structure)
			{
				TileStructure.Setup(structure);

				UpdateIsStructureOrPlatform();
			}

			public bool IsSomeStructure()
			{
				return TileStructure.IsSomething(true);
			}

			public PCStructureInstance GetStructure()
			{
				return TileStructure.GetMainStructure();
			}

			public PCTerrainGridTile GetStructureCenterTile()
			{
				return TileStructure.GetCenterTile();
			}

			public PCTerrainGridTile GetStructureBottomLeftTile()
			{
				return TileStructure.GetBottomLeftTile();
			}

			public PCTerrainGridTile GetStructureTopRightTile()
			{
				return TileStructure.GetTopRightTile();
			}

			public PCWorldObjectGridCoords GetStructureGridCoords()
			{
				return TileStructure.GetGridCoords();
			}

			public void ClearDisposedTileStructures()
			{
				TileStructure.ClearOldActiveStructures();

				UpdateIsStructureOrPlatform();
			}

			public int GetStructureSlotsXInWorld()
			{
				return TileStructure.GetSlotsXInWorld();
			}

			public int GetStructureSlotsYInWorld()
			{
				return TileStructure.GetSlotsYInWorld();
			}

			public bool ShouldSwapSlotSizeBecauseOfStructureRotation()
			{
				return TileStructure.GetShouldSwapSlotSizeBecauseOfRotation();
			}

			/// <summary>
			/// UpdatePositionAndDefinition reads the live platform slot, so it can run before the
			/// cached flags are refreshed.
			/// </summary>
			public void SetPlatformStructure(PCStructureInstance structure)
			{
				TilePlatformStructure.Setup(structure);

				Tile.UpdatePositionAndDefinition();

				UpdateIsStructureOrPlatform();
			}

			public bool IsSomePlatformStructure()
			{
				return TilePlatformStructure.IsSomething(true);
			}

			public PCStructureInstance GetPlatformStructure()
			{
				return TilePlatformStructure.GetMainStructure();
			}

			public PCTerrainGridTile GetPlatformStructureCenterTile()
			{
				return TilePlatformStructure.GetCenterTile();
			}

			public PCTerrainGridTile GetPlatformStructureBottomLeftTile()
			{
				return TilePlatformStructure.GetBottomLeftTile();
			}

			public PCTerrainGridTile GetPlatformStructureTopRightTile()
			{
				return TilePlatformStructure.GetTopRightTile();
			}

			public PCWorldObjectGridCoords GetPlatformStructureGridCoords()
			{
				return TilePlatformStructure.GetGridCoords();
			}

			public void ClearDisposedTilePlatformStructures()
			{
				TilePlatformStructure.ClearOldActiveStructures();

				Tile.UpdatePositionAndDefinition();

				UpdateIsStructureOrPlatform();
			}

			public int GetPlatformStructureSlotsXInWorld()
			{
				return TilePlatformStructure.GetSlotsXInWorld();
			}

			public int GetPlatformStructureSlotsYInWorld()
			{
				return TilePlatformStructure.GetSlotsYInWorld();
			}

			public bool ShouldSwapSlotSizeBecauseOfPlatformStructureRotation()
			{
				return TilePlatformStructure.GetShouldSwapSlotSizeBecauseOfRotation();
			}

			/// <summary>
			/// A structure takes precedence over a resource; null when the tile has neither.
			/// </summary>
			public IVisibleArchetype GetContentVisibleArchetype()
			{
				if (IsSomeStructure()) {
					return GetStructure().GetBuildableArchetype();
				}

				if (IsSomeResource()) {
					return GetResource().GetConsumableArchetype();
				}

				return null;
			}

			public bool IsSomeContent()
			{
				return IsSomeStructure() || IsSomeResource();
			}

			/// <summary>
			/// Without a structure it falls back to the resource slot, which returns null when no
			/// deposit exists; the other content getters follow the same order.
			/// </summary>
			public PCTerrainGridTile GetContentCenterTile()
			{
				if (IsSomeStructure()) {
					return GetStructureCenterTile();
				}

				return GetResourceDepositCenterTile();
			}

			public PCTerrainGridTile GetContentBottomLeftTile()
			{
				if (IsSomeStructure()) {
					return GetStructureBottomLeftTile();
				}

				return GetResourceDepositBottomLeftTile();
			}

			public PCTerrainGridTile GetContentTopRightTile()
			{
				if (IsSomeStructure()) {
					return GetStructureTopRightTile();
				}

				return GetResourceDepositTopRightTile();
			}

			public PCWorldObjectGridCoords GetContentGridCoords()
			{
				if (IsSomeStructure()) {
					return GetStructureGridCoords();
				}

				return GetResourceDepositGridCoords();
			}

			public int GetContentSlotsXInWorld()
			{
				if (IsSomeStructure()) {
					return GetStructureSlotsXInWorld();
				}

				return GetResourceDepositSlotsXInWorld();
			}

			public int GetContentSlotsYInWorld()
			{
				if (IsSomeStructure()) {
					return GetStructureSlotsYInWorld();
				}

				return GetResourceDepositSlotsYInWorld();
			}

			public bool ShouldSwapSlotSizeBecauseOfContentRotation()
			{
				if (IsSomeStructure()) {
					return ShouldSwapSlotSizeBecauseOfStructureRotation();
				}
				return ShouldSwapSlotSizeBecauseOfResourceDepositRotation();
			}

			/// <summary>
			/// Returns 0 for an empty tile.
			/// </summary>
			public int GetContentRotationIndex()
			{
				if (IsSomeStructure()) {
					return GetStructure().RotationIndex;
				}
				if (IsSomeResource()) {
					return GetResource().GetStructureInstance().RotationIndex;
				}

				return 0;
			}

			private void UpdateIsResource()
			{
				IsResource = IsSomeResource();
			}

			/// <summary>
			/// Every structure or platform change counts as a ground-edge change. IsRegionConnector
			/// is taken from the platform first and then from the structure.
			/// </summary>
			private void UpdateIsStructureOrPlatform()
			{
				PCTerrainGridTile.OnLastChangeOnGroundEdgeDoneAtFrame();

				IsStructure = IsSomeStructure();
				IsPlatform = IsSomePlatformStructure();
				IsStructureOrPlatform = IsStructure || IsPlatform;

				IsRegionConnector = false;
				if (!IsStructureOrPlatform) {
					return;
				}

				if (IsPlatform) {
					if (GetPlatformStructure().GetBuildableArchetype() is PCLogisticRoad platformArchetype && platformArchetype.IsRegionsConnector()) {
						IsRegionConnector = true;
					}
				}
				if (!IsRegionConnector && IsStructure) {
					if (GetStructure().GetBuildableArchetype() is PCLogisticRoad structureArchetype && structureArchetype.IsRegionsConnector()) {
						IsRegionConnector = true;
					}
				}
			}
		}

		[Serializable]
		[JsonIgnoreSerialization]
		public class TileResourceData
		{
			public PCResourceDepositInstance ResourceDeposit;

			public void Initialize(TileContentData tileContent) { }

			public void Setup(PCResourceDepositInstance resourceDeposit)
			{
				if (this.ResourceDeposit != resourceDeposit) {
					this.ResourceDeposit = resourceDeposit.SafeIsUnityNull() || resourceDeposit.WasDisposed() ? null : resourceDeposit;
				}
			}

			/// <summary>
			/// With onlyNoDisposed a deposit that was disposed after Setup no longer counts.
			/// </summary>
			public bool IsSomething(bool onlyNoDisposed = false)
			{
				return this.ResourceDeposit.SafeIsUnityNull() == false && (onlyNoDisposed == false || ResourceDeposit.WasDisposed() == false);
			}

			public int GetWidth()
			{
				if (!ResourceDeposit.SafeIsUnityNull()) {
					return ResourceDeposit.GetStructureInstance().GetWidth();
				}
				return 0;
			}

			public int GetLength()
			{
				if (!ResourceDeposit.SafeIsUnityNull()) {
					return ResourceDeposit.GetStructureInstance().GetLength();
				}
				return 0;
			}

			/// <summary>
			/// World X is the length when rotation swaps the footprint: a 2 by 3 deposit rotated
			/// gives X 3 and Y 2.
			/// </summary>
			public int GetSlotsXInWorld()
			{
				if (IsSomething() == false) {
					return 0;
				}

				if (GetShouldSwapSlotSizeBecauseOfRotation()) {
					return GetLength();
				}
				return GetWidth();
			}

			public int GetSlotsYInWorld()
			{
				if (IsSomething() == false) {
					return 0;
				}

				if (GetShouldSwapSlotSizeBecauseOfRotation()) {
					return GetWidth();
				}
				return GetLength();
			}

			public PCTerrainGridTile GetCenterTile()
			{
				if (!ResourceDeposit.SafeIsUnityNull()) {
					return ResourceDeposit.GetStructureInstance().CenterTile;
				}
				return null;
			}

			public PCTerrainGridTile GetBottomLeftTile()
			{
				if (!ResourceDeposit.SafeIsUnityNull()) {
					return ResourceDeposit.GetStructureInstance().BottomLeftTile;
				}
				return null;
			}

			public PCTerrainGridTile GetTopRightTile()
			{
				if (!ResourceDeposit.SafeIsUnityNull()) {
					return ResourceDeposit.GetStructureInstance().TopRightTile;
				}
				return null;
			}

			public PCWorldObjectGridCoords GetGridCoords()
			{
				if (!ResourceDeposit.SafeIsUnityNull()) {
					return ResourceDeposit.GetStructureInstance().GridCoords;
				}

				return null;
			}


			public bool GetShouldSwapSlotSizeBecauseOfRotation()
			{
				return ResourceDeposit.SafeIsUnityNull() == false && ResourceDeposit.GetStructureInstance().ShouldSwapSlotSizeBecauseOfRotation();
			}

			public string GetTargetViewName()
			{
				string result = "";

				if (!ResourceDeposit.SafeIsUnityNull()) {
					result += ResourceDeposit.GetName()+" ";
				}

				return result.TrimEnd(' ');
			}
		}

		[Serializable]
		[JsonIgnoreSerialization]
		public class TileStructureData
		{
			[SerializeField] private PCStructureInstance Structure;
			[SerializeField] private List<PCStructureInstance> _OldActiveStructures;

			private List<PCStructureInstance> OldActiveStructures => _OldActiveStructures ?? (_OldActiveStructures = new List<PCStructureInstance>());
			private bool HasOldActiveStructuresList => OldActiveStructures != null;

			public List<PCTerrainGridTile> OccupiedTiles
			{
				get {
					PCStructureInstance structure = GetMainStructure();
					if (structure) {
						return structure.OccupiedTiles;
					}

					return null;
				}
			}

			public void Initialize(TileContentData tileContent) { }

			/// <summary>
			/// A live previous structure not yet listed is added to the list and dead entries are
			/// pruned; the new one is stored only if it is live, otherwise null.
			/// </summary>
			public void Setup(PCStructureInstance structure)
			{
				if (this.Structure != structure) {
					if (this.Structure != null && Structure.WasDisposed() == false) {
						if (HasOldActiveStructuresList == false || _OldActiveStructures.Contains(Structure) == false) {
							AddCurrentToOldActiveStructure();
							ClearOldActiveStructures();
						}
					}
					this.Structure = structure && structure.WasDisposed() == false ? structure : null;
				}
			}

			private void AddCurrentToOldActiveStructure()
			{
				OldActiveStructures.Add(Structure);
			}

			/// <summary>
			/// Restores the newest live older structure and removes it from the list when the
			/// current one has been destroyed.
			/// </summary>
			public PCStructureInstance GetMainStructure()
			{
				if (HasOldActiveStructuresList && _OldActiveStructures.Count > 0) {
					if (Structure.SafeIsUnityNull()) {
						ClearOldActiveStructures();
						Structure = GetLastActiveStructure(true);
					}
				}
				return Structure;
			}

			/// <summary>
			/// Runs backwards so RemoveAt does not shift entries not yet visited; a dead current
			/// structure becomes null.
			/// </summary>
			public void ClearOldActiveStructures()
			{
				if (HasOldActiveStructuresList) {
					for (int i = _OldActiveStructures.Count - 1; i >= 0; --i) {
						PCStructureInstance structureInstance = _OldActiveStructures[i];
						if (structureInstance.SafeIsUnityNull() || structureInstance.WasDisposed()) {
							_OldActiveStructures.RemoveAt(i);
						}
					}
				}

				if (Structure.SafeIsUnityNull() || (Structure).WasDisposed()) {
					Structure = null;
				}
			}

			/// <summary>
			/// Scans from newest to oldest and returns the first live entry, removing it when
			/// withRemove is set; null when none is live.
			/// </summary>
			private PCStructureInstance GetLastActiveStructure(bool withRemove = false)
			{
				if (HasOldActiveStructuresList == false) {
					return null;
				}

				for (int i = _OldActiveStructures.Count - 1; i >= 0; --i) {
					PCStructureInstance structureInstance = _OldActiveStructures[i];
					if (structureInstance.SafeIsUnityNull() == false && structureInstance.WasDisposed() == false) {
						if (withRemove) {
							_OldActiveStructures.RemoveAt(i);
						}
						return structureInstance;
					}
				}
				return null;
			}

			/// <summary>
			/// Goes through GetMainStructure, so asking can promote an older structure as a side
			/// effect.
			/// </summary>
			public bool IsSomething(bool onlyNoDisposed = false)
			{
				PCStructureInstance structureInstance = GetMainStructure();
				return !structureInstance.SafeIsUnityNull() && (!onlyNoDisposed || !structureInstance.WasDisposed());
			}

			public System.Object GetMainStructureReference()
			{
				return GetMainStructure();
			}

			public int GetWidth()
			{
				PCStructureInstance structure = GetMainStructure();
				if (structure) {
					return structure.GetWidth();
				}
				return 0;
			}

			public int GetLength()
			{
				PCStructureInstance structure = GetMainStructure();
				if (structure) {
					return structure.GetLength();
				}
				return 0;
			}

			public int GetSlotsXInWorld()
			{
				if (IsSomething() == false) {
					return 0;
				}

				if (GetShouldSwapSlotSizeBecauseOfRotation()) {
					return GetLength();
				}
				return GetWidth();
			}

			public int GetSlotsYInWorld()
			{
				if (IsSomething() == false) {
					return 0;
				}

				if (GetShouldSwapSlotSizeBecauseOfRotation()) {
					return GetWidth();
				}
				return GetLength();
			}

			public string GetTargetViewName()
			{
				string result = "";

				PCStructureInstance structure = GetMainStructure();
				if (structure) {
					result += structure.GetName()+" ";
				}

				return result.TrimEnd(' ');
			}

			public PCTerrainGridTile GetCenterTile()
			{
				PCStructureInstance structure = GetMainStructure();
				if (structure) {
					return structure.CenterTile;
				}
				return null;
			}

			public PCTerrainGridTile GetBottomLeftTile()
			{
				PCStructureInstance structure = GetMainStructure();
				if (structure) {
					return structure.BottomLeftTile;
				}
				return null;
			}

			public PCTerrainGridTile GetTopRightTile()
			{
				PCStructureInstance structure = GetMainStructure();
				if (structure) {
					return structure.TopRightTile;
				}
				return null;
			}

			public PCWorldObjectGridCoords GetGridCoords()
			{
				PCStructureInstance structure = GetMainStructure();
				if (structure) {
					return structure.GridCoords;
				}

				return null;
			}

			public bool GetShouldSwapSlotSizeBecauseOfRotation()
			{
				PCStructureInstance structure = GetMainStructure();
				return structure && structure.ShouldSwapSlotSizeBecauseOfRotation();
			}
		}

		[Serializable]
		[JsonIgnoreSerialization]
		public class ConstructionRequestsReceiversChecker
		{
			public PCTerrainGridTile CenterTile;

			/// <summary>
			/// Squared range from Defaults, computed on first use; -1 marks not yet computed.
			/// </summary>
			private static float _PowWarehouseRange = -1;

			private static float PowWarehouseRange
			{
				get {
					if (_PowWarehouseRange < 0) {
						_PowWarehouseRange = Defaults.Data.WarehouseRange * Defaults.Data.WarehouseRange;
					}
					return _PowWarehouseRange;
				}
			}

			public bool IsFullyInRangeOfAtLeastOneReceiver;
			public List<Vector2Int> PossibleReceiverPositionsInRange;

			public bool CanBeInRangeOfAnyReceiver => PossibleReceiverPositionsInRange.IsNullOrEmpty() == false;
			
			/// <summary>
			/// The footprint reach is the length of (addToRangeX, addToRangeY), e.g. (3, 4) gives
			/// 5; with range 10 the inner square is 25 and the outer 225. A receiver within the
			/// inner radius reaches every tile within 5 of the center, so the scan stops. One
			/// within the outer radius might reach some of them and is kept; farther ones cannot.
			/// Both radii are at least 1.
			/// </summary>
			public void Setup(PCTerrainGridTile centerTile, float addToRangeX, float addToRangeY)
			{
				IsFullyInRangeOfAtLeastOneReceiver = false;

				if (PossibleReceiverPositionsInRange != null) {
					PossibleReceiverPositionsInRange.Clear();
				}

				CenterTile = centerTile;

				PCConstructionsRequestsManager requestsManager = CenterTile.ConstructionRequestsManager;
				int warehouseRange = Defaults.Data.WarehouseRange;

				float plusAddRange = Mathf.Sqrt(addToRangeX * addToRangeX + addToRangeY * addToRangeY);

				float powRangeMinus = Mathf.Max(1, ((float)warehouseRange - plusAddRange));
				powRangeMinus *= powRangeMinus;

				float powRangePlus = Mathf.Max(1, ((float)warehouseRange + plusAddRange));
				powRangePlus *= powRangePlus;

				Vector2Int centerTilePosition = centerTile.GetLogisticPosition();

				float powWarehouseRange = PowWarehouseRange;

				IReadOnlyList<PCLogisticRequestReceiver> receivers = requestsManager.Receivers;
				
				for (int i = 0, size = receivers.Count; i < size; i++) {
					PCStructureInstance receiverStructure = receivers[i].LogisticPoint.StructureInstance;
					if (receiverStructure) {
						Vector2Int receiverTilePosition = receiverStructure.CenterTile.GetLogisticPosition();

						if (CheckReceiverPosition(receiverTilePosition, centerTilePosition, powRangeMinus)) {
							IsFullyInRangeOfAtLeastOneReceiver = true;
							return;
						}

						//is close and could be in range
						if (CheckReceiverPosition(receiverTilePosition, centerTilePosition, powRangePlus)) {
							if (PossibleReceiverPositionsInRange == null) {
								PossibleReceiverPositionsInRange = new List<Vector2Int>() { receiverTilePosition };
							}
							else {
								PossibleReceiverPositionsInRange.Add(receiverTilePosition);
							}
						}
					}						
				}					
			}

			/// <summary>
			/// Answers true when one receiver covers the whole footprint and false when none is
			/// near; otherwise it tests the kept positions.
			/// </summary>
			public bool CheckTile(PCTerrainGridTile tileToCheck)
			{
				if (IsFullyInRangeOfAtLeastOneReceiver) {
					return true;
				}

				if (CanBeInRangeOfAnyReceiver == false) {
					return false;
				}

				return CheckTile(tileToCheck, PossibleReceiverPositionsInRange);
			}


			/// <summary>
			/// True when any listed position lies within warehouse range of the tile.
			/// </summary>
			public static bool CheckTile(PCTerrainGridTile tileToCheck, List<Vector2Int> receiversPositions)
			{
				Vector2Int tilePosition = tileToCheck.GetLogisticPosition();

				float powWarehouseRange = PowWarehouseRange;

				for (int i = 0, size = receiversPositions.Count; i < size; i++) {
					if (CheckReceiverPosition(receiversPositions[i], tilePosition, powWarehouseRange)) {
						return true;
					}
				}

				return false;
			}

			/// <summary>
			/// Receivers without a structure instance are skipped.
			/// </summary>
			public static bool CheckTile(PCTerrainGridTile tileToCheck, IReadOnlyList<PCLogisticRequestReceiver> receivers)
			{
				Vector2Int tilePosition = tileToCheck.GetLogisticPosition();

				float powWarehouseRange = PowWarehouseRange;

				for (int i = 0, size = receivers.Count; i < size; i++) {
					PCStructureInstance receiverStructure = receivers[i].LogisticPoint.StructureInstance;
					if (receiverStructure && CheckReceiverPosition(receiverStructure.CenterTile.GetLogisticPosition(), tilePosition, powWarehouseRange)) {
						return true;
					}
				}

				return false;
			}


			/// <summary>
			/// Method will be better than using the Vector2.Distance because of distance calculation performance 
			/// </summary>
			private static bool CheckReceiverPosition(Vector2Int receiverLogisticPosition, Vector2Int tileLogisticPosition, float powWarehouseRange)
			{
				int differenceX = receiverLogisticPosition.x - tileLogisticPosition.x;
				int differenceY = receiverLogisticPosition.y - tileLogisticPosition.y;

				int powX = differenceX * differenceX;
				int powY = differenceY * differenceY;

				return (powX + powY) <= powWarehouseRange;
			}
		}

		/// <summary>
		/// Editing-mode highlight of a tile; ClearInteractionPixel resets it to None.
		/// </summary>
		public enum EHighlightByEditingModeType
		{
			None,
			InSelectionArea,
			OutOfSelectionArea
		}

		#region ILogisticPointTile implementation

		public PCTerrainGridTile Tile => this;

		/// <summary>
		/// The global index is the tile's logistic position, used by the warehouse range checks.
		/// </summary>
		public Vector2Int GetLogisticPosition()
		{
			return this.GlobalIndexVector;
		}

		#endregion
	}
}
