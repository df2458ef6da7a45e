/*
 * Tracks one grid structure (a build or deconstruction command, a road or a building) and ties its
 * content to the terrain grid, logistics, resources, citizen statuses and visibility.
 * SetStructureContent swaps the content and raises change events, and most getters read the
 * content's buildable archetype for size, prefab, names and icons. InitializeStructure either
 * builds the state, logistic and resource managers at once or defers them until the structure's
 * terrain region is unlocked. Dispose clears the structure from its tiles, unlinks ladders to
 * platforms on neighboring tiles and rebuilds nearby cluster walls and visuals. Visibility comes
 * from the highest visibility among the occupied tiles, through handlers bound after world-object
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Logistics;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCStructureInstance : PCWorldObject, IBuildableInstance, IVisibleArchetype,IDisposableInstance, IStructureDetailsProvider
    {
        /// <summary>
        /// Drives most checks in this class: Empty means no content, and the command types mark
        /// pending construction or deconstruction.
        /// </summary>
        [field: SerializeField, JsonProperty("ST")] public EStructureType StructureType { get; protected set; }
        
        [field: SerializeField, JsonProperty("LP")] public PCLogisticPoint LogisticPoint { get; private set; }

        /// <summary>
        /// Tests the content field directly, unlike TryGetContent, which goes by StructureType.
        /// </summary>
        public bool HaveContent()
        {
            return structureContent is { };
        }

        /// <summary>
        /// Holds heap and supply managers for this structure; it is null until
        /// OptionalInitialization runs, so on lazily initialized structures it stays null until
        /// LazyInitialization.
        /// </summary>
        [field: SerializeField, JsonProperty("SRM")] public PCResourceStructureInstanceManager StructureResourceManager { get; private set; }

        /// <summary>
        /// Created in OptionalInitialization, so it is null on a structure still waiting for lazy
        /// initialization; the dead-citizen methods below check for null where it matters.
        /// </summary>
        [field: SerializeField, JsonProperty("SM")] public PCStructureStatesManager StatesManager { get; private set; }
        
        [JsonProperty("FIC")]
        public PCBuildingServicesInfluenceCache FunctionsInfluencesCache;
        
        /// <summary>[DI] -> Deposit Info </summary>
        [SerializeField, JsonProperty("DI")]
        private PCResourceDepositInstance depositInstance;
        
        /// <summary> [SC] -> Structure content </summary>
        [SerializeField, JsonProperty("SC")]
        private PCStructureContent structureContent;
        
        [Inject]
        private PCDefaults defaults;
        
        [Inject]
        private PCTimeManager timerManager;

        [Inject]
        private PCBuildingManager buildingManager;

        [Inject]
        private PCLogisticManager logisticManager;
        
        [Inject]
        private PCClusterManager clusterManager;
        
        [Inject]
        private PCCitizenManager citizenManager;

        /// <summary>
        /// Resolved lazily and used only when a region unlock queues this structure; OnDestroy
        /// nulls it on internal destroy.
        /// </summary>
        [Inject]
        private LazyInject<PCStructureInstanceLazyInitializationController> lazyInitializationController;

        /// <summary>[BI] -> Building Instance</summary>
        [JsonProperty("BI")]
        public PCBuildingInstance BuildingInstance;
        
        /// <summary>
        /// [PVN] -> Cached Random Prefab Variant Name
        /// </summary>
        [SerializeField]
        [JsonProperty("PVN")]
        private string cachedRandomPrefabVariantName;

        /// <summary>
        /// Cached Random Prefab Variant
        /// </summary>
        [JsonIgnore]
        private GameObject cachedRandomPrefabVariant;

        /// <summary>
        /// Raised by RefreshVisibility only when Visibility leaves Hidden.
        /// </summary>
        [field: JsonProperty("EVF")]
        [field: SerializeField]
        public event Action EventVisibilityFirstRevealed;
        [JsonIgnore]
        public Action EventNonSerializedBeforeCreatingView;

        [JsonIgnore]
        public UnityEngine.Object WorldViewStructureHelperObject;

        /// <summary>
        /// Receives the previous and the new content, in that order.
        /// </summary>
        public event Action<PCStructureContent, PCStructureContent> EventNonSerializedContentChanged;
        
        public event Action<PCResourceDepositInstance, PCResourceDepositInstance> EventNonSerializedDepositInstanceChanged;
        
        public event Action<PCCitizen> EventNonSerializedCitizenDead;

        public event Action EventNonSerializedVisibilityChanged;
        
        public event Action EventNonSerializedUpdatePrefabModificators;
        
        public event Action EventNonSerializedUpdateBridgeVisuals;

        public bool IsCorrupted;

        /// <summary>
        /// Written only by RefreshVisibility, which takes the highest visibility among the occupied
        /// tiles.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty("V")]
        public PCTerrainGridTileVisibilityController.Visibility Visibility { get; private set; }

        [field: SerializeField, JsonProperty("BOC")]
        public bool IsThisBuildingOverrideCommand { get; private set; }

        /// <summary>
        /// True while the managers from OptionalInitialization are still not created;
        /// LazyInitialization clears it.
        /// </summary>
        [field: SerializeField] 
        [field: JsonProperty("RLI")]
        public bool RequiredLazyInitialization { get; private set; }

        [field: SerializeField, JsonProperty("ELI")]
        public event Action<PCStructureInstance> EventLazyInitizalization;
        
        public float LastTickCitizenStartPathFromThis;
        
        /// <summary>
        /// Holds the neighboring tiles this platform has a ladder link to;
        /// RefreshPlatformLaddersToNeighbors adds links on both sides and OnDisposed removes them
        /// from both sides.
        /// </summary>
        [SerializeField] [JsonProperty("CN")]
        private HashSet<PCTerrainGridTile> ConnectedNeighborTilesAtDifferentHeight = new HashSet<PCTerrainGridTile>();

        public void SetCachedRandomPrefabVariantName(string newName) {
            cachedRandomPrefabVariantName = newName;
        }

        public override bool IsVisibleStructure() => true;

        public PCResourceStructureInstanceManager GetStructureResourceManager() => StructureResourceManager;

        public PCResourceHeapManager GetHeapManager() => StructureResourceManager.HeapManager;

        public PCResourceSupplyManager GetSupplyManager() => StructureResourceManager.SupplyManager;

        public override EVisibleObjectType GetVisibleObjectType() => EVisibleObjectType.Structure;

        /// <summary>
        /// Needs content first, so an empty structure never shows in the needs status filter.
        /// </summary>
        public bool CanShowInNeedsStatusFilter => HaveContent() && structureContent.CheckCanShowInNeedsStatusFilter();

        #region ContentGetters
        /// <summary>
        /// Goes by StructureType, not by the field, so any non-Empty type returns true with
        /// whatever the content field holds.
        /// </summary>
        public bool TryGetContent(out PCStructureContent content)   
        {
            if (StructureType != EStructureType.Empty)
            {
                content = structureContent;
                return true;
            }

            content = null;
            return false;
        }

        /// <summary>
        /// Returns true on a type match even when the as cast yields null, so callers still need a
        /// null check on content.
        /// </summary>
        public bool TryGetContent<TContentType>(EStructureType contentType, out TContentType content) where TContentType : PCStructureContent
        {
            if (StructureType == contentType)
            {
                content = structureContent as TContentType;
                return true;
            }

            content = null;
            return false;
        }

        /// <summary>
        /// Raises the change event with the old and new deposit, so listeners can unbind from the
        /// old one; RemoveDeposit below does not raise it.
        /// </summary>
        public void SetDepositInstance(PCResourceDepositInstance depositInstance)
        {
            var lastDepositInstance = this.depositInstance;
            this.depositInstance = depositInstance;
            EventNonSerializedDepositInstanceChanged?.Invoke(lastDepositInstance, this.depositInstance);
        }
        
        public PCResourceDepositInstance GetResourceDepositInstance() => depositInstance;

        public bool IsDerelict()
        {
            // False for non-building content as well as for buildings that are not derelict.
            return TryGetBuildableArchetypeAsBuilding(out var building) && building.IsDerelict;
        }
        
        public bool IsResourceDepositBuilding()
        {
            return TryGetBuildableArchetypeAsBuilding(out var building) && building.ResourceDeposit.SafeIsUnityNull() == false;
        }
        
        /// <summary>
        /// Counts a deposit as present even if it is exhausted; HasNonEmptyResourceDepositInstance
        /// adds the IsEmpty check.
        /// </summary>
        public bool HasResourceDepositInstance() => this.depositInstance is { };

        public bool HasNonEmptyResourceDepositInstance()
        {
            return HasResourceDepositInstance() && !depositInstance.IsEmpty();
        }
        
        /// <summary>
        /// Requires both building content and an archetype that is a PCBuilding; otherwise building
        /// is left null and it returns false.
        /// </summary>
        private bool TryGetBuildableArchetypeAsBuilding(out PCBuilding building)
        {
            building = null;
            if (HaveContent() == false || !structureContent.IsBuilding())
            {
                return false;
            }

            if (GetBuildableArchetype() is PCBuilding buildingArchetype)
            {
                building = buildingArchetype;
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Must run once after the grid position is set, since the name is built from GridCoords.
        /// With lazy initialization the managers are not created here; the structure waits for its
        /// region to be unlocked or for LazyInitialization to be called directly. Both paths
        /// register the structure with the building manager.
        /// </summary>
        public void InitializeStructure(bool lazyInitialization = false)
        {
            RequiredLazyInitialization = lazyInitialization;
            
            name = string.Format("{0}", GridCoords);
            
            if (RequiredLazyInitialization == false)
            {
                OptionalInitialization();
            }
            else
            {
                // A region unlock only queues the structure with the lazy initialization
                // controller; the managers are created later when the queue calls
                // LazyInitialization.
                PCTerrainGridController.Instance.TerrainRegionAvailabilityController.EventAvailableRegionAdded += OnRegionUnlockedForceLazyInitizalization;
            }
            
            buildingManager.GetState().RegisterStructure(this);
        }

        /// <summary>
        /// Order matters: the logistic point is created and initialized on the center tile before
        /// the resource manager, which takes it as an argument.
        /// </summary>
        private void OptionalInitialization()
        {
            StatesManager = GenericFactory.Create<PCStructureStatesManager>(this).Initialize(this);

            FunctionsInfluencesCache = GenericFactory.Create<PCBuildingServicesInfluenceCache>(this);

            LogisticPoint = GenericFactory.Create<PCLogisticPoint>(this);

            LogisticPoint.Initialize(GridCoords.CenterTileGridPosition, this);
            
            StructureResourceManager = GenericFactory.Create<PCResourceStructureInstanceManager>(this);

            // The last argument is true when there is no building instance or its building's
            // function is not Scavenging, so only scavenging buildings pass false.
            StructureResourceManager.Initialize(LogisticPoint, ERequestConstrain.Porter,
                !BuildingInstance || BuildingInstance.Building.GetFunction().Type != PCDataBuildingsModesTuple.EFunctionType.Scavenging);
        }

        /// <summary>
        /// Does nothing when the structure was already initialized, so a repeated call from the
        /// queue and a direct call do not create the managers twice.
        /// </summary>
        public void LazyInitialization()
        {
            if (RequiredLazyInitialization == false)
            {
                return;
            }
            
            // Unsubscribes before initializing so later region unlocks no longer queue this
            // structure.
            PCTerrainGridController.Instance.TerrainRegionAvailabilityController.EventAvailableRegionAdded -= OnRegionUnlockedForceLazyInitizalization;

            RequiredLazyInitialization = false;

            OptionalInitialization();
            
            // Raised after the managers exist, so listeners can use StatesManager and
            // StructureResourceManager.
            EventLazyInitizalization?.Invoke(this);
        }

        /// <summary>
        /// Filters by the center tile's region only; a structure reaching into an unlocked region
        /// from another region is not queued.
        /// </summary>
        private void OnRegionUnlockedForceLazyInitizalization(int regionID)
        {
            if (CenterTile.RegionAvailabilityID == regionID)
            {
                lazyInitializationController.Value.AddStructureToLazyInitializationQueue(this);
            }
        }

        /// <summary>
        /// Covers both command kinds that end in a built structure; IsBuiltStructure covers the
        /// finished results.
        /// </summary>
        public bool IsConstructingCommand() =>
            StructureType == EStructureType.BuildingBuildCommand ||
            StructureType == EStructureType.RoadBuildCommand;
        
        public bool IsDeconstructionCommand() => 
            StructureType == EStructureType.DeconstructionCommand;

        public bool IsBuiltStructure() =>
            StructureType == EStructureType.Building ||
            StructureType == EStructureType.Road;

        public bool IsOrWillBeRoad() => 
            StructureType == EStructureType.Road ||
            StructureType == EStructureType.RoadBuildCommand;

        public bool IsOrWillBeRegionsConnector()
        {
            // Only roads (built or commanded) whose archetype reports itself as a regions
            // connector pass.
            return IsOrWillBeRoad() && GetBuildableArchetype() is PCLogisticRoad { } road && road.IsRegionsConnector();
        }
        
        public bool IsOrWillBeBuilding() => 
            StructureType == EStructureType.Building ||
            StructureType == EStructureType.BuildingBuildCommand;

        /// <summary>
        /// A disposed structure is never reported as a command, whatever StructureType still holds.
        /// </summary>
        public bool IsAnyConstructionOrDeconstructionCommand() => !WasDisposed() && 
                                                                  (IsConstructingCommand() || IsDeconstructionCommand());

        /// <summary>
        /// Resets the visual transformation before changing type and content, then raises the
        /// change event with both contents. For the Building type the content is cast to
        /// PCBuildingInstance, which throws if it is another content type; for other types
        /// BuildingInstance keeps its previous value.
        /// </summary>
        public void SetStructureContent(EStructureType structureType, PCStructureContent structureContent, bool isThisBuildingOverrideCommand = false)
        {
            IsThisBuildingOverrideCommand = isThisBuildingOverrideCommand;
            var lastContent = this.structureContent;
            ResetVisualTransformation();
            StructureType = structureType;
            this.structureContent = structureContent;

            EventNonSerializedContentChanged?.Invoke(lastContent, this.structureContent);
            if (StructureType == EStructureType.Building)
            {
                BuildingInstance = (PCBuildingInstance)this.structureContent;
            }
        }

        /// <summary>
        /// A new construction cycle can change the footprint, so the grid area is rebuilt.
        /// </summary>
        public void OnAfterConstructionProductionCycleCreated(PCConstructionProductionCycleCommand command)
        {
            RefreshGridArea();
        }

        /// <summary>
        /// Skipped for Empty structures. The last argument to SetAreaForNewObject tells whether the
        /// center tile already holds a structure that is not disposed. Tiles are then notified of
        /// the content change, falling back to the center tile when no occupied tiles are known,
        /// and platforms are queued on the logistic manager for a ladder refresh.
        /// </summary>
        public override void RefreshGridArea()
        {
            if (StructureType != EStructureType.Empty)
            {
                TerrainGridController.SetAreaForNewObject(this, VisualPosition, RotationIndex, ScaleBonus,
                    CenterTile.Content.GetStructure() && CenterTile.Content.GetStructure().WasDisposed() == false);

                if (OccupiedTiles.IsNullOrEmpty() == false)
                {
                    foreach (var tile in OccupiedTiles)
                    {
                        tile.OnTilesContentChanged();
                    }
                }
                else if (CenterTile != null)
                {
                    CenterTile.OnTilesContentChanged();
                }

                if (IsPlatformStructure())
                {
                    logisticManager.PlatformStructuresToRefreshLadders.Add(this);
                }
            }
        }

        /// <summary>
        /// For each of the four side neighbors that exists and can take a ladder from this center
        /// tile, the link is recorded here; HashSet.Add returns false for a link already present,
        /// so the back link on the neighbor's platform is added only for new links.
        /// </summary>
        public void RefreshPlatformLaddersToNeighbors()
        {
            if (IsPlatformStructure() == false)
            {
                return;
            }
            
            PCTerrainGridTile centerTile = CenterTile;
            foreach (var neighbourTile in centerTile.GetHorizontalAndVerticalNeighborTilesWithoutThis())
            {
                if (PCTerrainGridTile.Exist(neighbourTile) &&
                    centerTile.CheckPlatformCanHaveLadderToNeighborTile(neighbourTile) &&
                    ConnectedNeighborTilesAtDifferentHeight.Add(neighbourTile))
                {
                    if (neighbourTile.TryGetPlatformStructure(out var platformStructure))
                    {
                        platformStructure.ConnectedNeighborTilesAtDifferentHeight.Add(centerTile);
                    }
                }
            }
        }

        /// <summary>
        /// A structure counts as a platform if its content is a platform road instance, or a
        /// construction or deconstruction command whose archetype is a platform road, so pending
        /// platforms are treated as platforms too.
        /// </summary>
        public bool IsPlatformStructure()
        {
            var content = GetStructureContent();
            return content is PCLogisticRoadInstance { } logisticRoad && logisticRoad.IsPlatform() ||
                        (content is PCConstructionCommand { } constructionCommand && constructionCommand.GetBuildableArchetype() is PCLogisticRoad { } road && road.IsPlatform() ||
                         content is PCDeconstructionCommand { } deconstructionCommand && deconstructionCommand.GetBuildableArchetype() is PCLogisticRoad { } road2 && road2.IsPlatform());
        }

        /// <summary>
        /// Runs the prefab modifier listeners before the bridge visual listeners.
        /// </summary>
        public void UpdateAllVisualModificators()
        {
            UpdatePrefabModificators();
            UpdateBridgeVisual();
        }
        
        public void UpdatePrefabModificators()
        {
            EventNonSerializedUpdatePrefabModificators?.Invoke();
        }
        
        public void UpdateBridgeVisual()
        {
            EventNonSerializedUpdateBridgeVisuals?.Invoke();
        }

        /// <summary>
        /// Records the death cause for the citizen's tribe before adding the state, so listeners of
        /// the dead-citizen event see the updated case list. This requires StatesManager, so it
        /// fails on a structure still waiting for lazy initialization.
        /// </summary>
        public void AddDeadCitizenState(PCCitizen citizen, PCCitizenStatusInstance causeStatus = null)
        {
            StatesManager.AddDeathCaseInTribeForNotification(citizen.Tribe, causeStatus);
            StatesManager.AddState(PCStructureStateData.StructureState.DeadCitizen);
            EventNonSerializedCitizenDead?.Invoke(citizen);
        }
        
        public bool HasState(PCStructureStateData.StructureState state)
        {
            return StatesManager.ContainsState(state);
        }

        /// <summary>
        /// Returns false as soon as a recorded death cause (count above zero) has a category with
        /// no current status count above zero among the building's citizens. It returns true only
        /// if at least one such cause was found and all were covered. For example a tribe with one
        /// starvation death and a current status count of 2 in that category gives true, and with a
        /// count of 0 gives false. Non-building content or no recorded causes give false.
        /// </summary>
        public bool DidCurrentStatusesCategoriesCoverDeathCausesInAllTribes()
        {
            var anyDeadCitizenState = false;
            if (HaveContent())
            {
                if (structureContent is PCBuildingInstance buildingInstance)
                {
                    var tribes = citizenManager.GetTribes();
                    var statusCategoryCount = buildingInstance.GetCurrentStatusCountPerCategory(tribes);
                    foreach (var tribe in tribes)
                    {
                        if (StatesManager.GetTribeToDeathCasesForNotification.TryGetValue(tribe, out var statusesWithCount))
                        {
                            foreach (var statusWithCount in statusesWithCount)
                            {
                                if (statusWithCount.Value > 0 && statusWithCount.Key != null)
                                {
                                    var requiredCategory = statusWithCount.Key.CategoryAsset;
                                    if (!statusCategoryCount.TryGetValue(requiredCategory, out var count) || count <= 0)
                                    {
                                        return false;
                                    }
                                    anyDeadCitizenState = true;
                                }
                            }
                        }
                    }
                }
            }

            return anyDeadCitizenState;
        }

        public void RefreshStatuses()
        {
            RefreshDeadCitizenStatus();
        }

        /// <summary>
        /// Removes the state once enough ticks have passed since the last death case and the
        /// citizen manager allows auto removal. Example: CurrentTick 1500, last update 1000 and a
        /// lifetime of 400 gives 500 &gt;= 400, so the state is removed; at CurrentTick 1300 the
        /// gap is 300 and it stays.
        /// </summary>
        private void RefreshDeadCitizenStatus()
        {
            if (StatesManager != null &&
                StatesManager.ContainsState(PCStructureStateData.StructureState.DeadCitizen) &&
                citizenManager.GetState().CanAutoRemoveDeathStatusInBuildings &&  
                timerManager.CurrentTick - StatesManager.GetLastDeathCaseUpdateTickStamp() >= defaults.DeadCitizenStatusInBuildingLifeTicks)
            {
                RemoveDeadCitizenStatus();
            }
        }

        public void RemoveDeadCitizenStatus()
        {
            if (StatesManager != null)
            {
                StatesManager.RemoveState(PCStructureStateData.StructureState.DeadCitizen);
            }
        }
        
        /// <summary>
        /// A structure destroyed without Dispose is logged and disposed here so tiles and the
        /// building manager are still cleaned up. Tile visibility handlers are removed before the
        /// base teardown.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this) && !WasDisposed())
            {
                VMDebug.InstanceDestroyedWithoutDispose(GetType());
                Dispose();
            }

            UnbindFromTileVisibilityControllers();
            
            base.OnDestroy();

            WorldViewStructureHelperObject = null;
            
            // References are dropped only on internal destroy; Dispose returns early in that case.
            if (InternalDestroy)
            {
                ConnectedNeighborTilesAtDifferentHeight = null;
                lazyInitializationController = null;
            }
        }

        /// <summary>
        /// Internal destroy skips all cleanup, and a second call only logs an error. Tile cleanup
        /// in OnDisposed runs before the structure is unregistered from the building manager.
        /// </summary>
        public override void Dispose()
        {
            //Destroyed in Unity editor
            if (InternalDestroy)
            {
                return;
            }
            
            //Dispose called twice
            if (WasDisposed())
            {
                VMDebug.ErrorInstanceMultipleDispose(GetType());
                return;
            }

            OnDisposed();

            buildingManager.GetState().UnregisterStructure(this);
        }

        public override void OnDisposed()
        {
            //Dispose called twice - we should never get this message because we are checking on Dispose - IsDisposed()
            if (WasDisposed())
            {
                VMDebug.ErrorInstanceMultipleDispose(GetType());
                return;
            }

            // The platform check, center tile and occupied tiles are read before base.OnDisposed,
            // and the later steps use these captured values.
            bool wasPlatform = CenterTile.TryGetPlatformStructure(out var structure) && structure == this;
            PCTerrainGridTile centerTile = CenterTile;
            var occupiedTilesCache = OccupiedTiles;
            
            base.OnDisposed();

            foreach (PCTerrainGridTile occupiedTilesCacheTile in occupiedTilesCache)
            {
                // Both the structure layer and, for a platform, the platform layer of each tile
                // are cleared of disposed entries.
                occupiedTilesCacheTile.Content.ClearDisposedTileStructures();

                if (wasPlatform)
                {
                    occupiedTilesCacheTile.Content.ClearDisposedTilePlatformStructures();
                }
            }

            if (wasPlatform)
            {
                // Removes the back link on each linked neighbor's platform, then clears this side,
                // so no platform keeps a link to the removed one.
                foreach (var neighborPlatform in ConnectedNeighborTilesAtDifferentHeight)
                {
                    if (neighborPlatform.TryGetPlatformStructure(out var platformStructure))
                    {
                        platformStructure.ConnectedNeighborTilesAtDifferentHeight.Remove(centerTile);
                    }
                }
                ConnectedNeighborTilesAtDifferentHeight.Clear();
                UpdateClusterWallsAroundPlatformAfterDispose();
                UpdatePrefabModificatorsAroundPlatformAfterDispose();
            }
        }

        /// <summary>
        /// For each edge between a footprint tile and an outside side neighbor it removes walls and
        /// may add new ones. A wall on that edge is removed when the neighbor has no platform and
        /// the wall was created by a platform or the footprint tile is deep water. A new segment is
        /// added only when wall creation around platforms is enabled, the grid controller says this
        /// footprint should create walls, no wall lies on the edge and the neighbor holds a
        /// platform.
        /// </summary>
        private void UpdateClusterWallsAroundPlatformAfterDispose()
        {
            var shouldPlatformCreateClusterWalls = TerrainGridController.ShouldPlatformCreateClusterWalls(OccupiedTiles.ToHashSet());
            void TryRemoveAndRecreateWalls()
            {
                var checkedTiles = new HashSet<PCTerrainGridTile>();
                var wallsToRemove = new HashSet<PCClusterWall>();
                PCClustersDivider clustersDivider = null;
                if (shouldPlatformCreateClusterWalls)
                {
                    // The divider is obtained only when walls may be created, and the creation
                    // branch below checks the same flag, so it is never used while null.
                    clustersDivider = clusterManager.GetNewClustersDivider();
                }

                foreach (var tile in OccupiedTiles)
                {
                    foreach (var neighbourTile in tile.GetNeighborTiles(new (int, int)[] { (-1, 0), (1, 0), (0, -1), (0, 1) }))
                    {
                        if (PCTerrainGridTile.Exist(neighbourTile) && OccupiedTiles.Contains(neighbourTile) == false)
                        {
                            var neighbourContainsPlatform = neighbourTile.Content.IsSomePlatformStructure();
                            var anyWallExist = false;
                            
                            // Iterates over a copy of the neighbor's wall list.
                            foreach (var wall in neighbourTile.ClusterWalls.ToArray())
                            {
                                if (wall && wall.IsWallBetween(tile, neighbourTile))
                                {
                                    anyWallExist = true;
                                    
                                    if (!neighbourContainsPlatform && (wall.CreatedByPlatform || tile.GroundIsDeepWater()))
                                    {
                                        wallsToRemove.Add(wall);
                                    }
                                }
                            }
                            
                            if (logisticManager.CreateWallsAroundPlatforms && shouldPlatformCreateClusterWalls && !anyWallExist && neighbourContainsPlatform)
                            {
                                var pair = new WallBetweenTwoTilesStruct(tile, neighbourTile, null);
                                if (clustersDivider.CanCreateWallSegment(pair))
                                {
                                    clustersDivider.TryAddWallBetweenTwoTilesList(pair);
                                }
                            }
                            
                            checkedTiles.Add(neighbourTile);
                        }
                    }
                }
                
                if (clustersDivider)
                {
                    if (clustersDivider.WallBetweenTwoTilesList.Count > 0)
                    {
                        // New segments are marked CreatedByPlatform, so a later platform removal
                        // can find and remove them with the rule above.
                        clustersDivider.ApplyWallSegments();
                        foreach (var clusterWall in clustersDivider.WallSegments)
                        {
                            clusterWall.CreatedByPlatform = true;
                        }
                    }
                    
                    // The divider is released after use, whether or not any segment was added.
                    clusterManager.ReleaseNewClustersDivider();
                }
                
                // Removal runs after the new segments are applied; the check skips walls already
                // destroyed.
                foreach (var wallToRemove in wallsToRemove)
                {
                    if (wallToRemove)
                    {
                        wallToRemove.Dispose();
                    }
                }
            }

            TryRemoveAndRecreateWalls();
        }

        /// <summary>
        /// Collects each structure and platform structure on outside side neighbors of the
        /// footprint into a set, so each is refreshed once even when it touches several footprint
        /// tiles.
        /// </summary>
        private void UpdatePrefabModificatorsAroundPlatformAfterDispose()
        {
            var stuctuesToUpdate = new HashSet<PCStructureInstance>();
            
            foreach (var tile in OccupiedTiles)
            {
                foreach (var neighbourTile in tile.GetNeighborTiles(new (int, int)[] { (-1, 0), (1, 0), (0, -1), (0, 1) }))
                {
                    if (PCTerrainGridTile.Exist(neighbourTile) && OccupiedTiles.Contains(neighbourTile) == false)
                    {
                        if (neighbourTile.TryGetStructure(out var neighbourStructure))
                        {
                            stuctuesToUpdate.Add(neighbourStructure);
                        }

                        if (neighbourTile.TryGetPlatformStructure(out var neighbourPlatformStructure))
                        {
                            stuctuesToUpdate.Add(neighbourPlatformStructure);
                        }
                    }
                }
            }

            foreach (var structure in stuctuesToUpdate)
            {
                structure.UpdateAllVisualModificators();
            }
        }

        public virtual EStructureType GetStructureType() {
            return StructureType;
        }

        /// <summary>
        /// Returns the content as a constructing command only for the two constructing types; the
        /// cast throws if content of another kind is stored under those types.
        /// </summary>
        public IConstructingCommand GetConstructingCommand()
        {
            if (IsConstructingCommand())
            {
                return (IConstructingCommand)structureContent;
            }

            return null;
        }

        public virtual bool IsDuringDeconstruction()
        {
            return StructureType == EStructureType.DeconstructionCommand;
        }

        /// <summary>
        /// Returns the deconstruction command's progress while deconstructing, otherwise 0.
        /// </summary>
        public virtual float GetDeconstructionProgress()
        {
            if (IsDuringDeconstruction())
            {
                return ((PCDeconstructionCommand)structureContent).GetProductionProgress();
            }

            return 0.0f;
        }

        public virtual bool CanDemountOrCancelConstructingNow()
        {
            return !WasDisposed() && !IsDuringDeconstruction();
        }
        
        /// <summary>
        /// logError is not used here; the decision is left to the content, and no content means
        /// false.
        /// </summary>
        public virtual bool CanAdaptOrUpgradeStructure(IBuildableArchetype buildable, bool logError = false)
        {
            return HaveContent() && structureContent.CanUpgradeStructure(buildable);
        }

        public virtual bool CanUpgradeObjectToNewOne(IBuildableArchetype buildable)
        {
            Debug.LogError("Implement me! " + this);
            return false;
        }

        /// <summary>
        /// Walks the cases in order: no building archetype or content without a logistic priority
        /// provider gives false; a structure with a deposit takes the archetype's IsConstructable;
        /// construction or deconstruction cycle commands give true. Otherwise a building instance
        /// qualifies with a resource production function, or with a scavenge function unless
        /// ignoreScavange is set.
        /// </summary>
        public bool IsBuildingWithPriority(bool ignoreScavange = false)
        {
            var building = GetBuildableArchetype() as PCBuilding;
            if (building == null)
            {
                return false;
            }

            var content = GetStructureContent();
            if (!(content is IPCLogisticPriorityProvider))
            {
                return false;
            }

            if (GetResourceDepositInstance())
            {
                return building.IsConstructable();
            }

            if (content is PCConstructionProductionCycleCommand || content is PCDeconstructionProductionCycleCommand)
            {
                return true;
            }

            var buildingInstance = content as PCBuildingInstance;
            return buildingInstance &&
                   (buildingInstance.ActiveFunction is PCBuildingFunctionResourceProduction ||
                    !ignoreScavange && buildingInstance.ActiveFunction is PCBuildingFunctionScavenge);
        }

        public bool IsBuildingWithFunction(Type functionType)
        {
            var content = GetStructureContent();
            if (content != null && content is PCBuildingInstance buildingInstance)
            {
                // Compares the exact runtime type, so a subclass of functionType does not match.
                return buildingInstance.ActiveFunction != null && buildingInstance.ActiveFunction.GetType() == functionType;
            }

            return false;
        }

        /// <summary>
        /// A building instance is judged by its active function; other content, such as a command,
        /// by the first function listed on its building archetype.
        /// </summary>
        public bool IsBuildingWithFunction(PCDataBuildingsModesTuple.EFunctionType functionType)
        {
            var content = GetStructureContent();
            if (content != null)
            {
                if (content is PCBuildingInstance buildingInstance)
                {
                    return buildingInstance.ActiveFunction && buildingInstance.ActiveFunction.Function.Type == functionType;
                }

                if (content.GetBuildableArchetype() is PCBuilding building)
                {
                    return !building.Functions.IsNullOrEmpty() && building.Functions.First().Type == functionType;
                }
            }

            return false;
        }

        public bool IsBuildingWithCategory(PCBuildingUiCategoryAsset category)
        {
            return GetBuildableArchetype() is PCBuilding building && building.Category != null && building.Category == category;
        }

        /// <summary>
        /// Roads, built or pending, count as logistical, as do buildings in the logistics category.
        /// </summary>
        public bool IsLogisticalStructure() => GetBuildableArchetype() is PCLogisticRoad ||
                                               IsBuildingWithCategory(buildingManager.BuildingCategoriesAssets.GetLogisticsCategoryAsset());

        public bool IsConnectedWithNeighborTileAtDifferentHeight(PCTerrainGridTile neighborTile)
        {
            return ConnectedNeighborTilesAtDifferentHeight.Contains(neighborTile);
        }
        
        /// <summary>
        /// Checks the high region ID of each tile linked by a ladder.
        /// </summary>
        public bool IsConnectedWithHighRegionID(int highRegionID)
        {
            return ConnectedNeighborTilesAtDifferentHeight.Any(t => t.HighRegionAvailabilityID == highRegionID);
        }

        public PCStructureContent GetStructureContent() => structureContent;
        
        /// <summary>
        /// The archetype width plus ScaleBonus, e.g. 3 + 1 = 4; without an archetype the base width
        /// is used.
        /// </summary>
        public override int GetWidth()
        {
            var buildableArchetype = GetBuildableArchetype();
            if (buildableArchetype != null)
            {
                return buildableArchetype.GetWidth() + ScaleBonus;
            }
            
            return base.GetWidth();
        }

        public override int GetLength()
        {
            var buildableArchetype = GetBuildableArchetype();
            if (buildableArchetype != null)
            {
                return buildableArchetype.GetLength() + ScaleBonus;
            }
            
            return base.GetLength();
        }

        /// <summary>
        /// ScaleBonus is added on both axes, e.g. (2, 3) with a bonus of 1 gives (3, 4). Without an
        /// archetype an error is logged and zero is returned.
        /// </summary>
        public override Vector2Int GetSize()
        {
            var buildableArchetype = GetBuildableArchetype();
            if (buildableArchetype != null)
            {
                return buildableArchetype.GetSize() + Vector2Int.one * ScaleBonus;
            }
            
            Debug.LogError("Implement me! " + this);
            return Vector2Int.zero;
        }

        public virtual PCResourceSet GetMaterials()
        {
            var buildableArchetype = GetBuildableArchetype();
            if (buildableArchetype != null)
            {
                return buildableArchetype.GetConstructionMaterials();
            }
            
            Debug.LogError("Implement me! " + this);
            return null;
        }

        public virtual int GetConstructingProductionPoints()
        {
            Debug.LogError("Implement me! " + this);
            return 0;
        }
        
        public virtual int GetConstructingWorkforceSlots()
        {
            Debug.LogError("Implement me! " + this);
            return 0;
        }

        /// <summary>
        /// The variant name is persisted but the prefab is not. On the first call a random variant
        /// is picked and its name saved. After loading, a name still offered by the archetype is
        /// resolved back to that prefab, while a name no longer offered leads to a new random pick.
        /// If the archetype has no variant the name becomes "Unknown" and null is returned.
        /// </summary>
        public override GameObject GetPrefab()
        {
            if (!TryGetBuildableArchetype(out var buildableArchetype))
            {
                return null;
            }

            if (cachedRandomPrefabVariantName == null)
            {
                cachedRandomPrefabVariant = buildableArchetype.GetRandomPrefabVariant();
                cachedRandomPrefabVariantName = cachedRandomPrefabVariant.name;
            }
            else
            {
                if (buildableArchetype.IsPrefabWithGivenNameAvailableForThisBuilding(cachedRandomPrefabVariantName))
                {
                    if (cachedRandomPrefabVariant == null)
                    {
                        cachedRandomPrefabVariant =
                            buildableArchetype.GetPrefabVariantByName(cachedRandomPrefabVariantName);
                    }
                }
                else
                {
                    cachedRandomPrefabVariant = buildableArchetype.GetRandomPrefabVariant();
                    if (cachedRandomPrefabVariant)
                    {
                        cachedRandomPrefabVariantName = cachedRandomPrefabVariant.name;
                    }
                    else
                    {
                        Debug.LogError(buildableArchetype + "has not any PrefabVariant");
                        cachedRandomPrefabVariantName = "Unknown";
                    }
                }
            }
            
            return cachedRandomPrefabVariant;
        }

        public virtual List<GameObject> GetAllAvailablePrefabs()
        {
            if (TryGetBuildableArchetype(out var buildableArchetype))
            {
                return buildableArchetype.GetAllAvailablePrefabs();
            }
            
            return null;
        }

        public override bool PrefabUseLegacyWorldScale() =>
            TryGetBuildableArchetype(out var buildableArchetype) && buildableArchetype.PrefabUseLegacyWorldScale();

        public override Color GetPrimitiveColor()
        {
            if (TryGetBuildableArchetype(out var buildableArchetype))
            {
                return buildableArchetype.GetPrimitiveColor();
            }
            
            return Color.white;
        }

        public override bool IsOnWaterSurface() =>
            TryGetBuildableArchetype(out var buildableArchetype) && buildableArchetype.IsOnWaterSurface();

        public override string GetAssetID()
        {
            if (TryGetBuildableArchetype(out var buildableArchetype))
            {
                return buildableArchetype.GetAssetID();
            }

            // Without an archetype the object name, set from GridCoords in InitializeStructure,
            // stands in.
            return name;
        }

        public override string GetName()
        {
            if (TryGetBuildableArchetype(out var buildableArchetype))
            {
                return buildableArchetype.GetName();
            }
            return name;
        }

        public override string GetNameKey()
        {
            if (TryGetBuildableArchetype(out var buildableArchetype))
            {
                return buildableArchetype.GetNameKey();
            }
            
            return "[name key]";
        }

        public override string GetDescription()
        {
            if (TryGetBuildableArchetype(out var buildableArchetype))
            {
                return buildableArchetype.GetDescription();
            }
            
            return "[A description]";
        }
        
        public string GetDescriptionFromKey()
        {
            if (TryGetBuildableArchetype(out var buildableArchetype))
            {
                return buildableArchetype.GetDescription();
            }
            
            return "[A description]";
        }

        public override string GetDescriptionKey()
        {
            if (TryGetBuildableArchetype(out var buildableArchetype))
            {
                return buildableArchetype.GetDescription();
            }
            
            return "[A description key]";
        }

        public override Sprite GetIcon()
        {
            if (TryGetBuildableArchetype(out var buildableArchetype))
            {
                return buildableArchetype.GetIcon();
            }
            
            return null;
        }

        public override List<PCTilesDefinitionsGroupInstance> TilesGroups
        {
            get
            {
                if (!TryGetBuildableArchetype(out var buildableArchetype))
                {
                    return null;
                }
                
                return buildableArchetype.TilesGroups;
            }
        }

        /// <summary>
        /// Returns null when there is no content, and otherwise the content's archetype.
        /// </summary>
        public virtual IBuildableArchetype GetBuildableArchetype()
        {
            if (structureContent is { } && TryGetBuildableArchetype(out var archetype))
            {
                return archetype;
            }

            return null;
        }

        /// <summary>
        /// Reads the content with no null check, so it throws when the structure has no content.
        /// </summary>
        public virtual IBuildableArchetype GetBuildableArchetypeUnsafe()
        {
            return structureContent.GetBuildableArchetype();
        }

        /// <summary>
        /// With content it returns true even when the content's archetype is null; without content
        /// it falls back to the virtual GetBuildableArchetype, which in this class returns null, so
        /// the result is false.
        /// </summary>
        public bool TryGetBuildableArchetype(out IBuildableArchetype buildableArchetype)
        {
            if (structureContent is { })
            {
                buildableArchetype = structureContent.GetBuildableArchetype();
                return true;
            }

            buildableArchetype = GetBuildableArchetype();
            return buildableArchetype != null;
        }

        public virtual bool CanBuildNow()
        {
            Debug.LogError("Implement me! " + this);
            return true;
        }

        /// <summary>
        /// Disposes and destroys a deposit that still exists and is not disposed, then clears the
        /// field; no deposit changed event is raised here.
        /// </summary>
        public void RemoveDeposit()
        {
            if (!depositInstance.SafeIsUnityNull() && !depositInstance.WasDisposed())
            {
                depositInstance.Dispose();
                VMScriptableObject.DestroyImmediate(depositInstance);
                depositInstance = null;
            }       
        }

        /// <summary>
        /// Handlers are removed before reinitialization so the old tile set does not keep calling
        /// RefreshVisibility.
        /// </summary>
        protected override void BeforeInitializeWorldObject()
        {
            base.BeforeInitializeWorldObject();
            
            UnbindFromTileVisibilityControllers();
        }

        /// <summary>
        /// Handlers are bound once the world object, and with it the occupied tile list, is
        /// initialized.
        /// </summary>
        protected override void AfterWorldObjectInitialized()
        {
            base.AfterWorldObjectInitialized();
            
            BindToTileVisibilityControllers();
        }
        
        /// <summary>
        /// Computes the current visibility before subscribing, so the structure starts with the
        /// right value before any tile event arrives.
        /// </summary>
        private void BindToTileVisibilityControllers()
        {
            if (OccupiedTiles == null)
            {
                return;
            }
            
            RefreshVisibility(null);
            
            foreach (var tile in OccupiedTiles)
            {
                tile.VisibilityController.EventVisibilityChanged += RefreshVisibility;
            }
        }
        
        private void UnbindFromTileVisibilityControllers()
        {
            if (OccupiedTiles == null)
            {
                return;
            }
            
            foreach (var tile in OccupiedTiles)
            {
                tile.VisibilityController.EventVisibilityChanged -= RefreshVisibility;
            }
        }

        /// <summary>
        /// The first parameter and a are not used; they match the tile visibility event's
        /// signature. The result is the highest visibility among occupied tiles by the enum's
        /// integer order, but once Visibility is nonzero the result never falls below Revealed.
        /// Example: Visibility Revealed and all tiles Hidden keeps Revealed, so nothing fires;
        /// Visibility Hidden and tiles Hidden and Revealed gives Revealed and fires the
        /// first-reveal event.
        /// </summary>
        public void RefreshVisibility(PCTerrainGridTile targetTile, PCTerrainGridTileVisibilityController.Visibility a = PCTerrainGridTileVisibilityController.Visibility.Hidden)
        {
            var lastVisibility = Visibility;
            var currentVisibility = PCTerrainGridTileVisibilityController.Visibility.Hidden;
            if (lastVisibility != 0)
            {
                currentVisibility = PCTerrainGridTileVisibilityController.Visibility.Revealed;
            }

            //max visibility
            if (OccupiedTiles != null)
            {
                var count = OccupiedTiles.Count;
                for (var i = 0; i < count; i++)
                {
                    var tileVisibility = OccupiedTiles[i].CurrentVisibility;

                    if ((int) tileVisibility > (int) currentVisibility)
                    {
                        currentVisibility = tileVisibility;
                        if (currentVisibility == PCTerrainGridTileVisibilityController.Visibility.Visible)
                        {
                            // Visible stops the scan early.
                            break;
                        }
                    }
                }
            }

            if (lastVisibility != currentVisibility)
            {
                Visibility = currentVisibility;

                if (lastVisibility == PCTerrainGridTileVisibilityController.Visibility.Hidden) //FIRST REVEAL:
                {
                    EventVisibilityFirstRevealed?.Invoke();

                    if (OccupiedTiles != null)
                    {
                        foreach (var occupiedTile in OccupiedTiles)
                        {
                            // The handler is removed around RegisterVisibilityObserver and added
                            // back afterwards, so visibility events raised during registration do
                            // not run RefreshVisibility again while it is still running.
                            occupiedTile.VisibilityController.EventVisibilityChanged -= RefreshVisibility;
                            occupiedTile.VisibilityController.RegisterVisibilityObserver(null);
                            occupiedTile.VisibilityController.EventVisibilityChanged += RefreshVisibility;
                        }
                    }
                }

                // Raised on every change, after the first-reveal handling.
                EventNonSerializedVisibilityChanged?.Invoke();
            }
        }

        public PCStructureInstance ProvideStructureInstance => this;
        public PCBuildingInstance ProvideBuildingInstance => GetStructureContent() is PCBuildingInstance buildingInstance ? buildingInstance : null;
        public PCBuilding ProvideBuilding => TryGetBuildableArchetype(out var buildableArchetype) ? buildableArchetype as PCBuilding : null;
        public PCLogisticRoad ProvideRoad => ProvideRoadInstance != null ? ProvideRoadInstance.ProvideRoad : null;
        public PCLogisticRoadInstance ProvideRoadInstance => GetStructureContent() is PCLogisticRoadInstance roadInstance ? roadInstance : null;

        /// <summary>
        /// A deconstruction command is returned only while its deconstruction is not finished;
        /// other content gives null.
        /// </summary>
        public IConstructionProductionCycleProvider ProvideConstructionCycleProvider
        {
            get
            {
                IConstructionProductionCycleProvider provideConstructionCycleCommand = null;
                if (GetStructureContent() is PCConstructionProductionCycleCommand constructionCommand)
                {
                    provideConstructionCycleCommand = constructionCommand;
                }
                else if (GetStructureContent() is PCDeconstructionProductionCycleCommand deconstructionCommand && !deconstructionCommand.IsDeconstructionFinished())
                {
                    provideConstructionCycleCommand = deconstructionCommand;
                }

                return provideConstructionCycleCommand;
            }
        }

        public PCMovingBuildingInstance ProvideMovingBuildingInstance => null;
        
        public void RequestSelfFocus(bool selectStructure = false)
        {
	        TerrainGridController.RequestFocusOnStructureInstance(this, selectStructure);
        }
        
        /// <summary>
        /// Ignores any building instance other than the current one, so a stale notification does
        /// not clear a newer instance.
        /// </summary>
        public void HandleBuildingInstanceDeconstructed(PCBuildingInstance building)
        {
            if (building != BuildingInstance)
            {
                return;
            }

            BuildingInstance = null;
        }

        /// <summary>
        /// Counts active statuses (filtered by tier availability) per category and per status
        /// asset. Only citizens standing at this structure's logistic point and not changing
        /// position are counted, and an empty tribe list includes all tribes. Citizens come from
        /// the content's usage slot users and from its primary workforce, taken from the
        /// workforce's usage slots when it is the citizens' main workplace assignment, otherwise
        /// from its working citizens.
        /// </summary>
        public Dictionary<PCCitizenStatusCategoryAsset, Dictionary<PCCitizenStatusAsset, int>>
            GetCurrentStatusDataCountsByCategoryOnlyInside(IReadOnlyList<PCCitizenTribe> tribesIncluded)
        {
            var statusCount = new Dictionary<PCCitizenStatusCategoryAsset, Dictionary<PCCitizenStatusAsset, int>>();

            void SumCitizensStatuses(IReadOnlyCollection<PCCitizen> citizens)
            {
                foreach (var citizen in citizens)
                {
                    if (tribesIncluded.Count == 0 || tribesIncluded.Contains(citizen.Tribe))
                    {
                        if (citizen.PositionManager.LogisticPoint == LogisticPoint &&
                            citizen.PositionManager.IsChangingPosition() == false)
                        {
                            foreach (var status in citizen.StatusManager.ActiveStatusesFilteredByTiersAvailability)
                            {
                                if (statusCount.TryGetValue(status.CategoryAsset, out var statusesDictionary) ==
                                    false)
                                {
                                    statusesDictionary = new Dictionary<PCCitizenStatusAsset, int>();
                                    statusCount.Add(status.CategoryAsset, statusesDictionary);
                                }

                                if (statusesDictionary.ContainsKey(status.Asset) == false)
                                {
                                    statusesDictionary[status.Asset] = 1;
                                }
                                else
                                {
                                    statusesDictionary[status.Asset]++;
                                }
                            }
                        }
                    }
                }
            }

            if (structureContent is IPCUsageSlotsProvider usageSlotsParent &&
                usageSlotsParent.GetUsageSlots())
            {
                SumCitizensStatuses(usageSlotsParent.GetUsageSlots().ActiveUsers);
            }

            if (structureContent is IWorkforceProvider workforceParent)
            {
                var primaryWorkplace = workforceParent.GetPrimaryWorkforce();
                if (primaryWorkplace)
                {
                    SumCitizensStatuses(primaryWorkplace.IsMainCitizenWorkplaceAssigment
                        ? primaryWorkplace.GetUsageSlots().ActiveUsers
                        : primaryWorkplace.WorkingCitizens);
                }
            }

            return statusCount;
        }

        /// <summary>
        /// Scans the ring of tiles one step outside the footprint for a structure of the same type
        /// and archetype that belongs to the group, using the platform layer when this is a
        /// platform. The first loop covers the rows below and above, corners included; the second
        /// covers the left and right columns along the footprint rows. Example: a footprint at x
        /// 5..6, y 3..4 checks x 4..7 at y 2 and 5, then x 4 and 7 at y 3..4, 12 tiles in all.
        /// </summary>
        public bool IsNeighbour(HashSet<PCStructureInstance> neighbourGroup)
        {
            bool CheckTile(PCTerrainGridTile tileToCheck)
            {
                PCStructureInstance neighbourStructure = null;
                if (IsPlatformStructure())
                {
                    tileToCheck.TryGetPlatformStructure(out neighbourStructure);
                }
                else
                {
                    tileToCheck.TryGetStructure(out neighbourStructure);
                }

                // A neighbor with a null content would throw here, since its content's archetype
                // is read without a check.
                return neighbourStructure != null &&
                       neighbourStructure.GetStructureType() == GetStructureType() &&
                       neighbourStructure.GetStructureContent().GetBuildableArchetype() ==
                       GetStructureContent().GetBuildableArchetype() &&
                       neighbourGroup.Contains(neighbourStructure);
            }

            int startX = BottomLeftTile.GlobalIndex_X - 1;
            int endX = TopRightTile.GlobalIndex_X + 1;
            int startY = BottomLeftTile.GlobalIndex_Y - 1;
            int endY = TopRightTile.GlobalIndex_Y + 1;

            for (int i = startX; i <= endX; i++)
            {
                var bottomTile = PCTerrainGridController.Instance.GetTile(i, startY);
                if (bottomTile == null || !CheckTile(bottomTile))
                {
                    var topTile = PCTerrainGridController.Instance.GetTile(i, endY);
                    if (topTile == null || !CheckTile(topTile))
                    {
                        continue;
                    }
                }

                return true;
            }

            for (int i = BottomLeftTile.GlobalIndex_Y; i <= TopRightTile.GlobalIndex_Y; i++)
            {
                var leftTile = PCTerrainGridController.Instance.GetTile(startX, i);
                if (leftTile == null || !CheckTile(leftTile))
                {
                    var rightTile = PCTerrainGridController.Instance.GetTile(endX, i);
                    if (rightTile == null || !CheckTile(rightTile))
                    {
                        continue;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true for road build commands and for
        /// deconstruction commands whose archetype is a road.
        /// </summary>
        public bool IsGroupStatusStructure()
        {
            return GetStructureType() == EStructureType.RoadBuildCommand ||
                   GetStructureType() == EStructureType.DeconstructionCommand &&
                   GetBuildableArchetype() is PCLogisticRoad;
        }
    }
}
