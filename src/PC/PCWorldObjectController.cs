/*
 * Connects the game manager's load and ready-to-play events to the structures held in the building
 * manager's state, and carries out structure creation, upgrade, replacement and removal on the
 * terrain grid. On load, every saved structure is re-placed and rebound to the world, and then
 * announced through StructureCreated. Once play is ready, their visual modifiers are refreshed.
 * Creation reserves the footprint tiles and clears occupants that may be demolished. It then
 * either upgrades or replaces a building already on the center tile, or constructs new content,
 * before releasing the reservation and raising StructureCreated. Demount requests are routed by
 * structure type, and static helpers answer range questions on grid coordinates.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.Buildings;
using PC.Logistics;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// A Controller that encapsulates a pure view functionality around Colony management. Listens for Game Managers
    /// and manages the scene events on Buildings changes.
    /// </summary>
    public class PCWorldObjectController : SerializedMonoBehaviour
    {
        //========================================================================
        // Fields & Properties
        //========================================================================
        [SerializeField] private PCTerrainGridController TerrainGridController;
        /// <summary>
        /// Awake subscribes to this manager's events, so it must already be assigned when Awake
        /// runs.
        /// </summary>
        [Inject] private IGameManager             GameManager;
        /// <summary>
        /// Its state's CreatedStructures.Structures collection is what both the load and the
        /// ready-to-play handlers walk over, and it also counts built warehouses for the
        /// replacement guard.
        /// </summary>
        [SerializeField] [Inject] public  PCBuildingManager        BuildingManager;
        /// <summary>
        /// In this class it is only used to ask the regions controller whether a road connector may
        /// be removed.
        /// </summary>
        [Inject]                          private PCLogisticManager LogisticManager;
        /// <summary>
        /// TerrainSize and UnitsPerTile read straight through to this manager.
        /// </summary>
        [SerializeField] [Inject] private PCTerrainGridManager    TerrainGridManager;

        /// <summary>
        /// Raised once per restored structure on load and after each successful non-decoration
        /// creation.
        /// </summary>
        public event Action<PCStructureInstance> StructureCreated;
        public event Action<PCStructureInstance> StructureUpgraded;
        /// <summary>
        /// Arguments are the old content and the content returned by the replace or upgrade call.
        /// For an instant upgrade both arguments are the same instance, because the building is
        /// upgraded in place.
        /// </summary>
        public event Action<PCStructureContent, PCStructureContent> StructureContentReplaced;

        public event Action<bool> EventSetHighlightAllResources;
        public event Action<bool> EventSetHighlightAllDerelicts;

        public int TerrainSize    => TerrainGridManager.TerrainSize;
        public int UnitsPerTile => TerrainGridManager.UnitsPerTile;

        /// <summary>
        /// Cleared when the controller is destroyed.
        /// </summary>
        public List<PCBuildingInstance> BuildingInstances = new List<PCBuildingInstance>();

        //========================================================================
        // Unity Events
        //========================================================================
        private void Awake()
        {
            // OnGameLoaded removes itself after its first run. OnDestroy removes both
            // subscriptions again in case they are still attached.
            GameManager.EventGameLoaded     += OnGameLoaded;
            GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
        }

        private void OnDestroy()
        {
            GameManager.EventGameLoaded      -= OnGameLoaded;
            GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;

            // Nulling the events drops every outside subscriber, so nothing registered here can be
            // invoked through this object after it is destroyed.
            TerrainGridController       = null;
            StructureCreated            = null;
            StructureUpgraded           = null;
            StructureContentReplaced    = null;
            EventSetHighlightAllResources = null;
            EventSetHighlightAllDerelicts = null;

            BuildingInstances?.Clear();
        }

        //LoadingEvent
        private void OnGameLoaded()
        {
            // Unsubscribing before the loop makes the restore run at most once for this
            // subscription, even if the game manager raises the event again.
            GameManager.EventGameLoaded -= OnGameLoaded;
            foreach (PCStructureInstance structureInstance in BuildingManager.GetState().CreatedStructures.Structures)
            {
                // Position is reset and the structure is rebound to the world before
                // StructureCreated fires, so listeners are handed a structure that has already
                // been re-placed.
                structureInstance.ResetupPosition();
                structureInstance.RebindToWorld();
                StructureCreated?.Invoke(structureInstance);
            }
        }

        private void OnGameReadyToPlay()
        {
            // Detaches this handler through the game manager's helper, which removes the listener
            // depending on whether the event has already been invoked.
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            foreach (PCStructureInstance structureInstance in BuildingManager.GetState().CreatedStructures.Structures)
            {
                structureInstance.UpdateAllVisualModificators();
            }
        }

        //========================================================================
        // Public Interactions
        //========================================================================

        public int GetRangeRadiusForStructure(PCStructureInstance structureInstance)
        {
            // A missing structure, or any type other than Building, has no range and yields 0.
            // Otherwise the content is cast directly to a building instance.
            if (!structureInstance || structureInstance.GetStructureType() != EStructureType.Building) return 0;

            return GetRangeRadiusForBuilding((PCBuildingInstance)structureInstance.GetStructureContent());
        }

        /// <summary>
        /// The radius comes from the building's active function only when that function implements
        /// IRangeClient and exposes a building range. A missing instance, a function without range
        /// support, or a null range all give 0.
        /// </summary>
        public int GetRangeRadiusForBuilding(PCBuildingInstance buildingInstance)
        {
            IRangeClient rangeClient = null;
            if (buildingInstance)
            {
                rangeClient = buildingInstance.ActiveFunction as IRangeClient;
                if (rangeClient != null && rangeClient.GetBuildingRange() != null)
                    return rangeClient.GetBuildingRange().GetActiveRadius();
            }

            return 0;
        }

        /// <summary>
        /// Computes a radius from the archetype instead of a live instance: the function's base
        /// range is scaled by the cluster's production-range modifier, or by 1 when there is no
        /// cluster, and then rounded. For example, a base of 5 with a modifier of 1.2 gives 6.0 and
        /// returns 6, and with no cluster it stays 5.
        /// </summary>
        public int GetRangeRadiusForBuilding(PCBuilding building, PCCluster cluster)
        {
            float archetypeMultiplierAdditionByCluster =
                cluster ? cluster.ClusterTraitsManager.GetBuildingProductionRangeModifierFromCluster(building.GetId()) : 1;

            return building == null ? 0 : Mathf.RoundToInt(building.GetRangeByFunction(building.GetFunction()) * archetypeMultiplierAdditionByCluster);
        }

        /// <summary>
        /// Roads report a radius of 0 whatever road is passed.
        /// </summary>
        public int GetRangeRadiusForRoad(PCLogisticRoad road)
        {
            return 0;
        }

        /// <summary>
        /// The range owner's coordinates are those of the structure instance that hosts the
        /// building.
        /// </summary>
        public static bool IsStructureInRange(int range, PCBuildingInstance buildingInstanceWithFunction, PCStructureInstance structureInstanceToCheck)
        {
            return IsInRange(range, buildingInstanceWithFunction.GetStructureInstance().GridCoords, structureInstanceToCheck);
        }

        public static bool IsInRange(int range, PCWorldObjectGridCoords rangeOwnerCoords, PCStructureInstance structureInstance)
        {
            // A null structure counts as out of range. Otherwise the check uses its grid
            // coordinates, including its bounds.
            return structureInstance != null && IsInRange(range, rangeOwnerCoords, structureInstance.GridCoords);
        }

        public static bool IsInRange(int range, PCWorldObjectGridCoords rangeOwnerCoords, PCTerrainGridTile tile)
        {
            // A single tile is tested by its logistic position against the owner's coordinates,
            // without any bounds clamping.
            return PCTerrainGridRangeData.IsInRange(range, rangeOwnerCoords, tile.GetLogisticPosition());
        }

        /// <summary>
        /// The owner's coordinates are written into the shared static helper, and each call
        /// overwrites what the previous call set. The target's center is tested first. If that
        /// misses, the point of the target's bounding box nearest the owner's center is found by
        /// clamping the owner's center into the target's bottom-left and top-right span on each
        /// axis, and that point is tested instead. A large object therefore counts as in range when
        /// any part of its footprint reaches the radius.
        /// </summary>
        public static bool IsInRange(int range, PCWorldObjectGridCoords rangeOwnerCoords, PCWorldObjectGridCoords targetCoords)
        {
            //some logic to determine if a target coord bounds are in RANGE - we are taking a vector of the bounds, try to intersect it with the range data and determine if the adjusted point is still within a radius. 
            var rangeData = PCTerrainGridRangeData.StaticHelper;
            rangeData.SetGridCoords(rangeOwnerCoords);
            //find if the simplest case of checking center of target object with the range coors, so in most cases this is fast and will return without operating more with the bounds
            if (PCTerrainGridRangeData.IsInRange(range, rangeData, targetCoords.CenterTileGridPosition))
                return true;

            // Starts from the target center. Both axes are overwritten below with the clamped
            // nearest coordinate.
            var intersection = targetCoords.CenterTileGridPosition;
            int xComparison  = targetCoords.CenterTileGridPosition.x;
            int xOwner       = rangeOwnerCoords.CenterTileGridPosition.x;
            // Equal x means the owner already lies on the target's vertical center line, so the
            // owner's x is the nearest x.
            if (xComparison == xOwner)
            {
                intersection.x = xOwner;
            }
            else if (xComparison > xOwner)
            {
                int bottomLeftBoundXValue = targetCoords.BottomLeftGridPosition.x;
                // Target lies to the right, so the owner's x is clamped up to the target's left
                // edge. For example, owner x 10 with target BL.x 13 gives 13, and owner x 14 with
                // BL.x 13 stays 14.
                intersection.x = xOwner >= bottomLeftBoundXValue ? xOwner : bottomLeftBoundXValue;
            }
            else
            {
                int topRightBoundXValue = targetCoords.TopRightGridPosition.x;
                // Target lies to the left, so the owner's x is clamped down to the target's right
                // edge. For example, owner x 20 with TR.x 17 gives 17.
                intersection.x = xOwner <= topRightBoundXValue ? xOwner : topRightBoundXValue;
            }

            int yComparison = targetCoords.CenterTileGridPosition.y;
            int yOwner = rangeOwnerCoords.CenterTileGridPosition.y;
            if (yComparison == yOwner)
            {
                intersection.y = yOwner;
            }
            else if (yComparison > yOwner)
            {
                int bottomLeftBoundYValue = targetCoords.BottomLeftGridPosition.y;
                // Uses a strict comparison, unlike the x axis, but when yOwner equals the bound
                // both choices give the same value, so the result matches.
                intersection.y = yOwner > bottomLeftBoundYValue ? yOwner : bottomLeftBoundYValue;
            }
            else
            {
                int topRightBoundYValue = targetCoords.TopRightGridPosition.y;
                // Mirrors the x clamp: an owner above the target is pulled down to the target's
                // top edge.
                intersection.y = yOwner < topRightBoundYValue ? yOwner : topRightBoundYValue;
            }

            //try to check the range intersection of the object. We have the range data around the owner coords (1x1) and point (1xN or NxN) from the previous multi-step intersection. so we can determine that at least one the point of the object (or its coords (1x1)) could check the condition
            return PCTerrainGridRangeData.IsInRange(range, rangeData, intersection);
        }

        /// <summary>
        /// Both overloads only forward to the range data, one for a footprint target and one for a
        /// single grid position.
        /// </summary>
        public static bool IsRangesOverlapping(PCWorldObjectGridCoords rangeOwnerCoords, int ownerRange, PCWorldObjectGridCoords targetCoords, int targerRange)
        {
            return PCTerrainGridRangeData.IsRangesOverlapping(rangeOwnerCoords, ownerRange, targetCoords, targerRange);
        }

        public static bool IsRangesOverlapping(PCWorldObjectGridCoords rangeOwnerCoords, int ownerRange, Vector2Int targetPosition, int targerRange)
        {
            return PCTerrainGridRangeData.IsRangesOverlapping(rangeOwnerCoords, ownerRange, targetPosition, targerRange);
        }

        /// <summary>
        /// Single entry point for removing any structure. It rejects missing structures and those
        /// that cannot be demounted or cancelled right now, and then dispatches on StructureType.
        /// Buildings and roads are deconstructed, and pending build commands are cancelled instead.
        /// Unknown types return false. The return value reports whether the removal or cancellation
        /// was started.
        /// </summary>
        public bool DemountObject(PCStructureInstance structureInstance, bool ignoreDeconstructionConditions = false, bool forceImmediately = false)
        {
            if (!structureInstance)
                return false;
            if (!structureInstance.CanDemountOrCancelConstructingNow())
                return false;

            // A resource under the center tile has its gathering cycle finished before the type
            // switch, even when the branch below then returns false.
            if (structureInstance && structureInstance.CenterTile.Content.IsSomeResource())
                structureInstance.CenterTile.Content.GetResource().OnGatheringCycleFinished();

            switch (structureInstance.StructureType)
            {
                case EStructureType.Building:
                    // The content is taken with 'as', so content that is not a building instance
                    // arrives as null and DeconstructBuilding returns false. The road branch below
                    // uses a direct cast instead.
                    return DeconstructBuilding(structureInstance.GetStructureContent() as PCBuildingInstance, ignoreDeconstructionConditions);

                case EStructureType.Road:
                    return DeconstructRoad((PCLogisticRoadInstance)structureInstance.GetStructureContent(), ignoreDeconstructionConditions, forceImmediately);

                case EStructureType.BuildingBuildCommand:
                case EStructureType.RoadBuildCommand:
                    // Both build-command types share one path: the structure's pending
                    // construction command is asked to cancel, not deconstructed.
                    return CancelConstructingCommand(structureInstance.GetConstructingCommand());

                case EStructureType.Unknown:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order. The deconstructable check can be skipped by the flag, but
        /// the can-demount-now check cannot. After these checks, citizen shacks are removed at
        /// once, the arch-test instant mode finishes deconstruction at once, and every other
        /// building starts a normal deconstruction cycle.
        /// </summary>
        private bool DeconstructBuilding(PCBuildingInstance buildingInstance, bool ignoreDeconstructionConditions)
        {
            if (!buildingInstance)
                return false;
            if (!ignoreDeconstructionConditions && !buildingInstance.IsDeconstructable(checkOnlyAssetDataCondition: false, isDeconstructionVisibilityCheck: false))
                return false;
            if (!buildingInstance.GetStructureInstance().CanDemountOrCancelConstructingNow()) 
                return false;

            // Citizen shacks skip the deconstruction cycle entirely and always report success.
            if (buildingInstance.ActiveFunction is PCBuildingFunctionCitizenShack)
            {
                buildingInstance.DeconstructBuildingImmediately();
                return true;
            }
            
            // With instant building enabled on the test controller, deconstruction is started and
            // then finished at once. If the returned object is not a production-cycle
            // deconstruction command, the building is removed immediately instead. Both outcomes
            // return true.
            if (PCArchTestController.Instance && PCArchTestController.Instance.InstantBuilding)
            {
                PCDeconstructionProductionCycleCommand deconstructionCommand = 
                    buildingInstance.DeconstructBuilding(beforeRunAction: null, generateDeconstructionProducts: true, autorunDeconstruction: true) as PCDeconstructionProductionCycleCommand;
                if (deconstructionCommand != null) 
                    deconstructionCommand.InstantlyFinishDeconstructing();
                else
                    buildingInstance.DeconstructBuildingImmediately();
                
                return true;
            }

            // Normal path: starts deconstruction with products generated and autorun enabled. The
            // returned value is converted to the bool result.
            return buildingInstance.DeconstructBuilding(beforeRunAction: null, generateDeconstructionProducts: true, autorunDeconstruction: true);
        }

        /// <summary>
        /// A null command or one that cannot be cancelled now gives false. Otherwise the result is
        /// whatever the command's cancel request returns.
        /// </summary>
        private bool CancelConstructingCommand(IConstructingCommand buildingCommand)
        {
            if (buildingCommand == null)
                return false;
            if (!buildingCommand.CanDemountOrCancelConstructingNow()) 
                return false;
            
            return buildingCommand.RequestCancel();
        }

        /// <summary>
        /// The road is only removed when the logistic regions controller allows its connector to be
        /// removed, unless conditions are ignored. forceImmediately is passed through to the road's
        /// own deconstruction.
        /// </summary>
        private bool DeconstructRoad(PCLogisticRoadInstance logisticRoadInstance, bool ignoreDeconstructionConditions = false, bool forceImmediately = false)
        {
            if (ignoreDeconstructionConditions || LogisticManager.GetState().RegionsController.CanRemoveConnector(logisticRoadInstance))
            {
                logisticRoadInstance.DeconstructRoad(beforeRunAction: null, forceImmediately: forceImmediately);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the new structure content that replaces the old building instance.
        /// </summary>
        public PCStructureContent ReplaceBuildingToNewOne(PCBuildingInstance oldBuildingInstance, PCBuilding newBuilding, bool useMaterials = true)
        {
            // The archetype is both the receiver and the first argument. The event below fires
            // with whatever this returns, including null.
            var newStructureContent = newBuilding.ReplaceBuilding(newBuilding, oldBuildingInstance, beforeRunAction: null, useMaterials);
            StructureContentReplaced?.Invoke(oldBuildingInstance, newStructureContent);
            
            return newStructureContent;
        }

        /// <summary>
        /// A null instance returns null and raises no event. Otherwise the upgrade is either
        /// applied in place or started through the archetype, and StructureContentReplaced fires
        /// with the result.
        /// </summary>
        public PCStructureContent UpgradeBuildingToHigherLevel(PCBuildingInstance buildingInstanceToUpgrade, PCBuilding building, bool instantUpgrade = false)
        {
            if (buildingInstanceToUpgrade == null)
                return null;

            PCStructureContent contentResult = null;
            if (instantUpgrade)
                contentResult = UpgradeBuildingImmediate(buildingInstanceToUpgrade, building);
            else
                contentResult = building.UpgradeBuilding(building, buildingInstanceToUpgrade);
            StructureContentReplaced?.Invoke(buildingInstanceToUpgrade, contentResult);
            return contentResult;
        }

        /// <summary>
        /// Sets or clears the construction reservation flag on each tile. A null list does nothing,
        /// which lets callers pass the footprint unchecked.
        /// </summary>
        private void ReserveTilesForConstructionProcess(List<PCTerrainGridTile> tiles, bool value)
        {
            if (tiles == null)
                return;
            foreach (var tile in tiles)
            {
                tile.IsTileReservedByConstructionProcess = value;
            }
        }

        /// <summary>
        /// Clears the footprint before building. Buildings whose asset data marks them destructible
        /// by other constructions are demounted without conditions. When a platform road is being
        /// placed, bridge roads on its tiles are also demounted, immediately. Every other occupant
        /// is left in place.
        /// </summary>
        private void DestroyBuildingsForNewConstructionOnTiles(List<PCTerrainGridTile> tiles, IBuildableArchetype buildableArchetype)
        {
            if (tiles == null)
                return;
            foreach (var tile in tiles)
            {
                if (tile.Content.IsSomeStructure())
                {
                    var structureAtTile = tile.Content.GetStructure();
                    var buildingInstance = structureAtTile.GetStructureContent() as PCBuildingInstance;
                    if (buildingInstance && buildingInstance.Building.Asset.Data.DestructableByOtherConstructions)
                    {
                        DemountObject(buildingInstance.GetStructureInstance(), ignoreDeconstructionConditions: true);
                    }
                    else
                    {
                        if (buildableArchetype is PCLogisticRoad platform && platform.IsPlatform())
                        {
                            if (structureAtTile.GetBuildableArchetype() is PCLogisticRoad bridge && bridge.IsBridge())
                            {
                                DemountObject(structureAtTile, ignoreDeconstructionConditions: true, forceImmediately: true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places the object at the tile's center, with the height recomputed for this archetype,
        /// rotation and scale, and then defers to CreateNewStructure.
        /// </summary>
        public PCStructureContent CreateNewStructureAtTile(IBuildableArchetype buildableArchetype
                                                         , PCTerrainGridTile tile
                                                         , int              rotationIndex = 0
                                                         , int              scaleBonus = 0
                                                         , float            visualScaleBonus = 0f
                                                         , bool             instantBuild                     = false
                                                         , Transform        parentRoot                       = null
                                                         , bool             lazyInitialize                   = false
                                                         , Action           beforeCreatingViewEvent          = null
                                                         , bool             checkRegionAvailability          = true
                                                         , bool             autorunConstruction              = true
                                                         , bool             useMaterials                     = true
                                                         , PCMovingBuildingInstance relatedMovingBuilding = null)
        {
            Vector3 visualPosition = tile.CenterPosition;
            visualPosition.y = PCTerrainGridController.Instance.GetNewTerrainHeightForNewObject(buildableArchetype, visualPosition, PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotationIndex), tile, scaleBonus, rotationIndex);
            
            return CreateNewStructure(buildableArchetype, visualPosition, rotationIndex, scaleBonus, visualScaleBonus, instantBuild, parentRoot, lazyInitialize, beforeCreatingViewEvent, checkRegionAvailability, autorunConstruction,
                                      useMaterials, relatedMovingBuilding);
        }

        /// <summary>
        /// Keeps the given x and z, looks up the tile under that position only to compute the
        /// terrain height, and then defers to CreateNewStructure.
        /// </summary>
        public PCStructureContent CreateNewStructureAtPosition(IBuildableArchetype buildableArchetype
                                                             , Vector3          visualPosition
                                                             , int              rotationIndex = 0
                                                             , int              scaleBonus = 0
                                                             , float            visualScaleBonus = 0f
                                                             , bool             instantBuild                     = false
                                                             , Transform        parentRoot                       = null
                                                             , bool             lazyInitialize                   = false
                                                             , Action           beforeCreatingViewEvent          = null
                                                             , bool             checkRegionAvailability          = true
                                                             , bool             autorunConstruction              = true
                                                             , bool             useMaterials                     = true
                                                             , PCMovingBuildingInstance relatedMovingBuilding  = null)
        {
            PCTerrainGridTile tile = PCTerrainGridController.Instance.GetSafeTileAtPos(visualPosition);
            visualPosition.y = PCTerrainGridController.Instance.GetNewTerrainHeightForNewObject(buildableArchetype, visualPosition, PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotationIndex), tile, scaleBonus, rotationIndex);

            return CreateNewStructure(buildableArchetype, visualPosition, rotationIndex, scaleBonus, visualScaleBonus, instantBuild, parentRoot, lazyInitialize, beforeCreatingViewEvent, checkRegionAvailability, autorunConstruction,
                                      useMaterials, relatedMovingBuilding);
        }

        /// <summary>
        /// Creates a game object at positions and a view for it.
        /// Used in the beginning for creating objects in load-progress screen or the ones for a  composedMap on a new game.
        /// </summary>
        /// <param name="buildableArchetype">object</param>
        /// <param name="visualPosition">visualpos</param>
        /// <param name="rotationIndex">0 to 3</param>
        /// <param name="scaleBonus">0-3: scale =  1,1.5,2,3 </param>
        /// <returns>The newly created instance.</returns>
        public PCStructureContent CreateNewStructure(IBuildableArchetype buildableArchetype
                                                   , Vector3          visualPosition
                                                   , int              rotationIndex = 0
                                                   , int              scaleBonus = 0
                                                   , float            visualScaleBonus = 0f
                                                   , bool             instantBuild                     = false
                                                   , Transform        parentRoot                       = null
                                                   , bool             lazyInitialize                   = false
                                                   , Action           beforeCreatingViewEvent          = null
                                                   , bool             checkRegionAvailability          = true
                                                   , bool             autorunConstruction              = true
                                                   , bool             useMaterials                     = true
                                                   , PCMovingBuildingInstance relatedMovingBuilding    = null
                                                   , float[]          constructionPercentLimits        = null
                                                   , string           prefabName                       = null
                                                   , bool             checkGround                      = true)
        {
            // A null archetype returns null before any tile is reserved or cleared.
            if (buildableArchetype == null)
                return null;

            PCStructureContent structureContent = null;
            // The swap flag derived from the rotation index may exchange width and height, so the
            // footprint here matches the rotated object.
            Vector2Int objectSlotSize = TerrainGridController.GetSlotsSizeForObject(buildableArchetype, shouldSwapSlotSize: PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotationIndex), scaleBonus: scaleBonus);
            Vector3 correctingPositionOffset = Vector2.zero; //correct odd and even slot pos offset - TRICKY
            // An even-sized side has no single middle tile, so the lookup point is pushed half a
            // unit along that axis. For example, a 2x3 footprint gets an offset of (0.5, 0, 0),
            // and a 3x3 footprint gets none.
            if (objectSlotSize.x % 2 == 0)
                correctingPositionOffset.x = 0.5f;
            if (objectSlotSize.y % 2 == 0)
                correctingPositionOffset.z = 0.5f;

            PCTerrainGridTile tile = TerrainGridController.GetSafeTileAtPos(visualPosition + correctingPositionOffset);

            List<PCTerrainGridTile> occupiedTiles = TerrainGridController.GetTileListForNewObject(buildableArchetype
                                                                                                , visualPosition
                                                                                                , shouldSwapSlotSize: PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotationIndex)
                                                                                                , scaleBonus: scaleBonus
                                                                                                , rotationIndex: rotationIndex
                                                                                                , checkGround: checkGround);
            // Tiles are reserved before occupants are demolished. The reservation is released on
            // every path below: when handing off to an upgrade or replace, on the unavailable-tile
            // error, and after normal construction.
            ReserveTilesForConstructionProcess(occupiedTiles, true);
            DestroyBuildingsForNewConstructionOnTiles(occupiedTiles, buildableArchetype);

            PCStructureInstance structureOnTile = null;
            //some structure here or on tiles
            if (tile.Content.IsSomeContent())
            {
                //some structure here
                //THIS IS BELOW the condition to rebuild building on the same enclosure slot!
                if (tile.Content.GetStructure() != null)
                {
                    //there's specifically an exception for this type of building we could just ignore here to avoid additional conditions
                    var buildingInstance = tile.Content.GetStructure().GetStructureContent() as PCBuildingInstance;
                    // An auto-collectable deposit building on the center tile bypasses all the
                    // checks below, and construction proceeds on top of it.
                    if (buildingInstance == null || !buildingInstance.Building.IsAutoCollectableDepositBuilding)
                    {
                        PCTilesDefinitionsGroupInstance tilesGroup = null;
                        // The required tiles group is the archetype's only group, or the group at
                        // the center tile's position within the footprint list.
                        if (buildableArchetype.HaveTilesGroups())
                        {
                            if (buildableArchetype.IsSingleTilesGroups())
                                tilesGroup = buildableArchetype.GetFirstTilesGroup();
                            else
                                tilesGroup = buildableArchetype.TilesGroups[occupiedTiles.IndexOf(tile)];
                        }

                        // Only this tile's own availability is checked here. Region, camp,
                        // selection and warning checks are all switched off, but structures are
                        // still considered.
                        if (tile.IsAvailableForNewContent(buildableArchetype
                                                        , shouldSwapSlotSize: PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotationIndex)
                                                        , canFixRotation: false
                                                        , ignoreAngleToFlatGround: false
                                                        , ignoreResourceCenterCheck: false
                                                        , checkRegionAvailability: false
                                                        , isCurrentSelection: false
                                                        , checkCamps: false
                                                        , requiredGroup: tilesGroup
                                                        , selectionStatusCollection: null
                                                        , ignoreStructures: false
                                                        , isPathFindCheckingForRoad: false
                                                        , withWarning: false
                                                        , constructionRequestsReceiversChecker: null))
                        {
                            structureOnTile = tile.Content.GetStructure();
                            if (structureOnTile != null)
                            {
                                // Placing a building over a building never constructs a new one.
                                // The reservation is released first, and the call becomes an
                                // upgrade when allowed and a replacement otherwise. In both cases
                                // the result is returned without raising StructureCreated.
                                if (buildableArchetype.GetStructureType() == EStructureType.Building)
                                {
                                    ReserveTilesForConstructionProcess(occupiedTiles, false);
                                    //catch structure to upgrade here
                                    if (((PCBuildingInstance)structureOnTile.GetStructureContent()).CanUpgradeStructure(buildableArchetype))
                                    {
                                        return UpgradeBuildingToHigherLevel((PCBuildingInstance)structureOnTile.GetStructureContent(), (PCBuilding)buildableArchetype);
                                    }
                                    else
                                    {
                                        // Replacing a resource warehouse is refused while fewer
                                        // than two are built. For example, with one warehouse the
                                        // count is 1 and null is returned, with the tiles already
                                        // released.
                                        if (((PCBuildingInstance)structureOnTile.GetStructureContent())?.ActiveFunction is PCBuildingFunctionResourceWarehouse
                                            && BuildingManager.GetBuiltBuildingInstancesWithFunctionType<PCBuildingFunctionResourceWarehouse>().Count < 2)
                                            return null;

                                        return ReplaceBuildingToNewOne((PCBuildingInstance)structureOnTile.GetStructureContent(), (PCBuilding)buildableArchetype);
                                    }
                                }
                                else if (buildableArchetype is PCLogisticRoad platform && platform.IsPlatform())
                                {
                                    if (structureOnTile.GetBuildableArchetype() is PCLogisticRoad bridge && bridge.IsBridge())
                                    {
                                        if (structureOnTile.GetStructureContent() is PCLogisticRoadInstance)
                                            Debug.LogError("CreateNewStructure: roadInstanceAtTile should be during deconstruction now!");
                                        var destConstruction = structureOnTile.GetStructureContent() as PCDeconstructionCommand;
                                        if (destConstruction != null && destConstruction.IsDeconstructionFinished())
                                            Debug.LogError("CreateNewStructure: roadInstanceAtTile is already deconstructed!");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The center tile holds a structure that is not available for this
                            // archetype, so the reservation is undone and nothing is built.
                            Debug.LogError($"CreateNewStructure: some structure on tile {tile}! We shouldn't be here!");
                            ReserveTilesForConstructionProcess(occupiedTiles, false);
                            return null;
                        }
                    }
                }
            }

            // Decoration archetypes switch this off, because they create no structure content to
            // announce.
            bool invokeStructureCreatedEvent = true;
            // Without a footprint nothing is constructed, and the event block below then logs the
            // missing content.
            if (occupiedTiles == null)
            {
                Debug.LogError("CreateNewStructure: occupiedTiles == null - " + buildableArchetype + " at " + visualPosition + ". - We shouldn't be here!");
            }
            else
            {
                PCBuilding buildingArchetype = null;
                PCLogisticRoad roadArchetype = null;
                IVisibleDecoration decorationArchetype = null;
                if (buildableArchetype.GetStructureType() == EStructureType.Building)
                {
                    buildingArchetype = (PCBuilding)buildableArchetype;
                }
                else if (buildableArchetype.GetStructureType() == EStructureType.Road)
                {
                    roadArchetype = (PCLogisticRoad)buildableArchetype;
                }
                else if (buildableArchetype.GetStructureType() == EStructureType.Decoration)
                {
                    if (buildableArchetype is IVisibleDecoration)
                        decorationArchetype = (IVisibleDecoration)buildableArchetype;
                    invokeStructureCreatedEvent = false;
                }

                // Construction is keyed by the center tile's global grid indices.
                var tileIndex = new Vector2Int(tile.GlobalIndex_X, tile.GlobalIndex_Y);
                //create object, create a view for it
                if (instantBuild)
                {
                    if (buildingArchetype)
                        structureContent = buildingArchetype.ConstructImmediate(tileIndex, tile, occupiedTiles, visualPosition, rotationIndex, scaleBonus, visualScaleBonus, lazyInitialize, constructionPercentLimits);
                    else if (roadArchetype)
                        structureContent = roadArchetype.ConstructImmidiately(tileIndex, tile, occupiedTiles, visualPosition, rotationIndex, scaleBonus, visualScaleBonus, lazyInitialize);
                    else if(decorationArchetype != null)
                       decorationArchetype.InstantiatePrefab(visualPosition, rotationIndex, visualScaleBonus);
                }
                else
                {
                    //Construction cycle - in progress
                    if (buildingArchetype)
                        structureContent = buildingArchetype.ConstructBuilding(tileIndex, tile, occupiedTiles, visualPosition, rotationIndex, scaleBonus, visualScaleBonus, beforeRunAction: null, checkRegionAvailability, autorunConstruction, useMaterials, relatedMovingBuilding);
                    else if (roadArchetype)
                        structureContent = roadArchetype.ConstructRoad(tileIndex, tile, occupiedTiles, visualPosition, rotationIndex, scaleBonus, visualScaleBonus, beforeRunAction: null);
                    else
                        Debug.LogError("NoArchetype to build. We shouldn't be here!");

                    // A construction with no production points ends inside Run and hands the
                    // structure on to the built content, which is what the callers get.
                    if (buildingArchetype || roadArchetype)
                        structureContent = structureContent.GetStructureInstance().GetStructureContent();
                }

                // Released only after construction, so the footprint stays reserved while it is
                // being created.
                ReserveTilesForConstructionProcess(occupiedTiles, false);
            }

            if (invokeStructureCreatedEvent)
            {
                // Reached with null content, or with no StructureCreated subscribers, only an
                // error is logged and null or the content is still returned.
                if (StructureCreated != null && structureContent != null)
                {
                    if (beforeCreatingViewEvent != null)
                    {
                        // The before-view callback and the cached prefab variant name are attached
                        // only when a callback is given, before the event fires, so views created
                        // by listeners can use them. A prefabName without a callback is ignored.
                        structureContent.GetStructureInstance().EventNonSerializedBeforeCreatingView += beforeCreatingViewEvent;
                        structureContent.GetStructureInstance().SetCachedRandomPrefabVariantName(prefabName);
                    }

                    StructureCreated?.Invoke(structureContent.GetStructureInstance());
                }
                else
                {
                    Debug.LogError("No structureContent. We shouldn't be here!");
                }
            }

            return structureContent;
        }

        /// <summary>
        /// Upgrades in place and returns the same instance, which is why instant upgrades report
        /// identical old and new content.
        /// </summary>
        private static PCStructureContent UpgradeBuildingImmediate(PCBuildingInstance buildingInstance, PCBuilding building)
        {
            buildingInstance.UpgradeImmediate(building);
            return buildingInstance;
        }

        //--------------------------------------------------------
        public void SetHighlightAllResources(bool active)
        {
            // Both highlight setters only forward the flag to their event. Nothing happens without
            // subscribers.
            EventSetHighlightAllResources?.Invoke(active);
        }

        public void SetHighlightAllDerelicts(bool active)
        {
            EventSetHighlightAllDerelicts?.Invoke(active);
        }
    }
}
