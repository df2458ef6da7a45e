/*
 * Places a resource deposit and its building into the world from a placed block, and keeps the
 * block's asset fields consistent while it is edited. Initialize resolves the PCBuilding for
 * BuildingAsset and calls BuildResource. BuildResource works out the visible position, checks the
 * area, picks a prefab variant, creates the structure through the world object controller,
 * optionally upgrades it to BuildingToPlaceAsset, and disables itself when nothing collided.
 * LazyInitialize later attaches the deposit instance and destroys the block. On any placement
 * failure IsCollideWithOther is set and the block stays active and enabled. The change handlers
 * tie BuildingAsset to the deposit's default building, and the size, color, prefab and ID getters
 * read those assets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.TerrainGrid;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

namespace PC.WorldView
{
    [SelectionBase]
    public class ResourcesBlockComponent : StructureBlockComponent
    {
        /// <summary>
        /// Changing it through SetResourceAsset or the user handler switches BuildingAsset to the
        /// deposit's default building.
        /// </summary>
        [SerializeField]
        [BlockFieldToCopy]
        [Space]
        [Header("RESOURCE CONFIG")]
        public PCResourceDepositAsset ResourceDepositAsset;

        /// <summary>
        /// Supplies the building ID looked up in Initialize, as well as the size, footprint, color
        /// and prefab; with no asset the size getters return zero.
        /// </summary>
        [SerializeField]
        [BlockFieldToCopy]
        public PCBuildingAsset BuildingAsset;

        /// <summary>
        /// Candidate computed in OnResourceDepositAssetChanged; null when the deposit names no
        /// default building.
        /// </summary>
        [NonSerialized]
        private PCBuildingAsset NewBuildingAsset;
        /// <summary>
        /// -1 means no pending question; OnResourceDepositAssetChanged resets it when the building
        /// stays the same.
        /// </summary>
        [NonSerialized]
        private float DoAskForChangeBuildingAsset = -1f;
        /// <summary>
        /// These statics are shared by every block and are reset at play start by
        /// ResetStaticFieldsOnGameStart.
        /// </summary>
        [NonSerialized]
        private static ResourcesBlockComponent DuringAskingForChangeBuildingAsset;
        [NonSerialized]
        private static bool IgnoreAllAskingForChangeBuildingAsset;
        [NonSerialized]
        private static int DuringAskingTicks;

        /// <summary>
        /// Looked up on the visual object in RefreshDerelictModulesView if it was never assigned.
        /// </summary>
        [SerializeField]
        private PCWorldViewDerelictVisualController DerelictVisualController;
        private Vector2Int PreviousPosition;
        /// <summary>
        /// ID of an optional building to put on the deposit. CheckBuildingToPlace clears it,
        /// together with its asset, when the deposit does not list it or the manager cannot resolve
        /// it.
        /// </summary>
        [SerializeField]
        [BlockFieldToCopy]
        public string BuildingToPlace = "";
        [SerializeField]
        [BlockFieldToCopy]
        private PCBuildingAsset BuildingToPlaceAsset;
        /// <summary>
        /// Both managers are filled by Zenject injection; Initialize looks the building up only
        /// when the deposit manager is present.
        /// </summary>
        [SerializeField]
        [Inject]
        public PCResourceDepositManager ResourceDepositManager;
        [SerializeField]
        [Inject]
        private PCBuildingManager BuildingManager;
        /// <summary>
        /// Runtime building for BuildingAsset; BuildResource logs an error and stops if it is still
        /// null.
        /// </summary>
        [Header("Runtime")]
        private PCBuilding Building;
        /// <summary>
        /// Placement position computed in BuildResource and reused in error messages.
        /// </summary>
        private Vector3 Position;

        /// <summary>
        /// Unity runs this at subsystem registration, before the first scene loads, so the static
        /// asking state starts fresh each play session even when static values survive between
        /// sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            DuringAskingForChangeBuildingAsset = null;
            IgnoreAllAskingForChangeBuildingAsset = false;
            DuringAskingTicks = 0;
        }

        /// <summary>
        /// Snaps to the water surface only for buildings flagged OnSurface; with no asset there is
        /// no snapping.
        /// </summary>
        protected override bool SnapToWaterSurface => (bool)BuildingAsset && BuildingAsset.Data.OnSurface;

        /// <summary>
        /// The base setup runs first, then the building is resolved by ID, and only then is it
        /// placed.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            if ((bool)ResourceDepositManager)
            {
                BuildingManager.TryGetBuilding(BuildingAsset.Data.ID, out Building);
            }
            BuildResource();
        }

        private void BuildResource()
        {
            if (Building == null)
            {
                Debug.LogError("Building is null in ResourcesBlockComponent", this);
                return;
            }

            // A building without a resource deposit cannot be placed, so that case only logs an
            // error.
            if ((bool)Building.ResourceDeposit)
            {
                // For rotations that swap the slot size, width and length trade places in both the
                // position calculation and the area check.
                var shouldSwapSlotSizeForObjectBecauseOfRotationIndex =
                    PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(RotationIndex);
                Position = CountVisibleObjectBoxPosition(gameObject.transform.position, Building, shouldSwapSlotSizeForObjectBecauseOfRotationIndex);
                // When the visible box sits on the block's own x and z, y becomes the ground
                // height if that is above the computed y, and the block's own y otherwise: with a
                // computed y of 1 and a ground height of 2, the result is 2.
                if (Position.x.IsAlmostEqual(transform.position.x) &&
                    Position.z.IsAlmostEqual(transform.position.z))
                {
                    if (GroundHeight > Position.y)
                    {
                        Position.y = GroundHeight;
                    }
                    else
                    {
                        Position.y = transform.position.y;
                    }
                }

                if (PCTerrainGridController.Instance.IsAvailableAreaForNewObject(
                    Building.ResourceDeposit, Position,
                    shouldSwapSlotSizeForObjectBecauseOfRotationIndex))
                {
                    // Percent limits of the child buildings. When every one is 1, or there are
                    // none, null is passed instead: [1, 1] becomes null while [1, 0.5] is kept.
                    var keys = GetComponentsInChildren<PCWorldViewBuilding>()
                        .Select(wvb => wvb.PercentLimit).ToArray();
                    if (keys.All(l => l == 1))
                    {
                        keys = null;
                    }

                    string maybeChangedName = null;
                    var availablePrefabs = BuildingAsset.GetAllAvailablePrefabs();
                    // More than one available prefab means a random variant replaces the existing
                    // visual child.
                    var isRandomPrefab = availablePrefabs != null && availablePrefabs.Count > 1;
                    var wvResIntegration = GetComponentInChildren<PCWorldViewResourceVisualController>();
                    PCStructureContent resourceStructureContent;
                    if (isRandomPrefab)
                    {
                        // Without a visual child, the new prefab is placed at the world origin
                        // with identity rotation, under this transform.
                        Vector3 position = Vector3.zero;
                        Quaternion rotation = Quaternion.identity;
                        if (wvResIntegration != null)
                        {
                            position = wvResIntegration.transform.position;
                            rotation = wvResIntegration.transform.rotation;
                            // DestroyImmediate removes the old visual within this call instead of
                            // at the end of the frame.
                            DestroyImmediate(wvResIntegration.gameObject);
                        }

                        var newPrefab = BuildingAsset.GetRandomPrefab();
                        Instantiate(newPrefab, position, rotation, transform);
                        maybeChangedName = newPrefab.name;
                    }
                    else if (wvResIntegration != null)
                    {
                        // Strips the "(Clone)" suffix that Unity adds to instantiated objects, so
                        // "Rock(Clone)" becomes "Rock".
                        maybeChangedName = wvResIntegration.name.Substring(0,
                            wvResIntegration.name.Length - "(Clone)".Length);
                    }

                    // The chosen name and the limits go to CreateNewStructure, which is parented
                    // to this block's parent rather than to the block itself.
                    resourceStructureContent = PCTerrainGridController.Instance.WorldObjectController
                        .CreateNewStructure(Building, Position,
                            RotationIndex, 0, 0f, true, transform.parent, true,
                            BeforeCreatingViewEvent, true, true, true, null, keys, maybeChangedName);

                    // A null result means placement failed; the log adds the tile's global indices
                    // when a tile exists at the position.
                    if (resourceStructureContent == null)
                    {
                        IsCollideWithOther = true;
                        var pos = Position.ToString();
                        var tileAtPos = TerrainGridController.GetTileAtPos(Position);
                        if (tileAtPos != null)
                        {
                            pos +=
                                $" [{tileAtPos.GlobalIndex_X},{tileAtPos.GlobalIndex_Y}]";
                        }

                        Debug.LogError(
                            $"ResourcesBlockComponent: {Building.name} Can't place {Building.ResourceDeposit} on {pos} structureContent == null");
                    }
                    else
                    {
                        RelatedStructureInstance = resourceStructureContent.GetStructureInstance();
                        // A corrupted instance is still set up, but the block is kept as a
                        // collision.
                        if (RelatedStructureInstance.IsCorrupted)
                        {
                            IsCollideWithOther = true;
                        }

                        RelatedStructureInstance.ApplyVisualTransformation(VisualObjectPosition, VisualObjectRotation,
                            VisualObjectScale, VisualData?.VisualObjectTransform, RelatedStructureInstance);

                        // LazyInitialize finishes the deposit setup when the instance initializes
                        // lazily, and it unsubscribes itself on its first call.
                        RelatedStructureInstance.EventLazyInitizalization += LazyInitialize;
                        // With an optional building, the instance is initialized now and, if it is
                        // a building instance whose target ID resolves, upgraded at once. A
                        // derelict building is also initialized right away.
                        if (BuildingToPlaceAsset)
                        {
                            RelatedStructureInstance.LazyInitialization();
                            if (resourceStructureContent is PCBuildingInstance buildingInstance)
                            {
                                PCBuilding buildingToPlace = null;
                                if (BuildingManager.TryGetBuilding(
                                        BuildingToPlaceAsset.Data.ID, out buildingToPlace))
                                {
                                    buildingInstance.UpgradeImmediate(buildingToPlace);
                                }
                            }
                        }
                        else if (Building.IsDerelict)
                        {
                            RelatedStructureInstance.LazyInitialization();
                        }

                        RefreshVisibility();

                        // The component is disabled only on success; a collision keeps it enabled.
                        if (!IsCollideWithOther)
                        {
                            enabled = false;
                        }
                    }
                }
                else
                {
                    IsCollideWithOther = true;
                    Debug.LogError(
                        $"ResourcesBlockComponent: {Building} Can't place {Building.ResourceDeposit} on {Position}");
                }
            }
            else
            {
                Debug.LogError($"BuildResource: {Building} No ResourceDeposit!");
            }

            // On any failure the block is forced visible and enabled, even if RefreshVisibility
            // had hidden it.
            if (IsCollideWithOther)
            {
                gameObject.TrySetActive(true);
                enabled = true;
            }
        }

        /// <summary>
        /// Deep water is allowed for road path providers, or when any footprint group contains a
        /// deep-water tile; otherwise the base decides.
        /// </summary>
        protected override bool CanPlaceOnDeepWater()
        {
            if ((bool)RoadPathSegmentAsProvider)
            {
                return true;
            }
            if ((bool)BuildingAsset && (TerrainGridController.TilesDefinitionsManager.IsAnyGroupContainsTileOfType(PCDataTilesTuple.EType.DeepWater, BuildingAsset.Data.Footprint)))
            {
                return true;
            }
            return base.CanPlaceOnDeepWater();
        }

        /// <summary>
        /// Returns null when no building asset is set.
        /// </summary>
        protected override string[] GetFootprint()
        {
            if (!BuildingAsset)
            {
                return null;
            }

            return BuildingAsset.Data.Footprint;
        }

        /// <summary>
        /// True if the building asset asks for the legacy world scale, otherwise the base answer.
        /// </summary>
        public override bool PrefabUseLegacyWorldScale()
        {
            if ((bool)BuildingAsset && BuildingAsset.PrefabUseLegacyWorldScale)
            {
                return true;
            }

            return base.PrefabUseLegacyWorldScale();
        }

        /// <summary>
        /// Applies only to buildings hidden in fog: the block's active state follows the instance's
        /// visibility, and while hidden it subscribes to the first-reveal event so it runs again on
        /// reveal. Unsubscribing first keeps a single subscription.
        /// </summary>
        private void RefreshVisibility()
        {
            if (Building.Asset.Data.HiddenInFog && (bool)RelatedStructureInstance)
            {
                RelatedStructureInstance.EventVisibilityFirstRevealed -= RefreshVisibility;
                bool visible = RelatedStructureInstance.Visibility !=
                               PCTerrainGridTileVisibilityController.Visibility.Hidden;
                gameObject.TrySetActive(visible);
                if (!visible)
                {
                    RelatedStructureInstance.EventVisibilityFirstRevealed += RefreshVisibility;
                }
            }
        }

        /// <summary>
        /// Reached through EventLazyInitizalization and detaches itself at once. If the instance
        /// has no deposit, it sets IsCollideWithOther and re-enables the component. Otherwise it
        /// attaches the deposit instance and, when nothing collided, destroys the block, which
        /// Unity does at the end of the frame.
        /// </summary>
        private void LazyInitialize(PCStructureInstance structureInstance)
        {
            BeforeCreatingViewEvent?.Invoke();
            structureInstance.EventLazyInitizalization -= LazyInitialize;
            if (!structureInstance.HasResourceDepositInstance())
            {
                IsCollideWithOther = true;
                enabled = true;
                Debug.LogError(
                    $"ResourcesBlockComponent: Can't place {Building.ResourceDeposit} on {Position} resourceDepositInstance == null");
                return;
            }

            structureInstance.SetDepositInstance(structureInstance.GetResourceDepositInstance());
            if (!IsCollideWithOther)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Sets the deposit from code: the visuals are rebuilt before the building asset follows
        /// the new deposit.
        /// </summary>
        public void SetResourceAsset(PCResourceDepositAsset asset)
        {
            ResourceDepositAsset = asset;
            RecreateVisualData();
            
            OnResourceDepositAssetChanged(false);
        }

        /// <summary>
        /// Differs from SetResourceAsset by resetting the visual transform first.
        /// </summary>
        private void OnResourceDepositAssetChangedByUser()
        {
            ResetVisualObjectTransform(true);
            OnResourceDepositAssetChanged(false);
        }

        /// <summary>
        /// Keeps the current building when its ID already equals the deposit's default. Otherwise
        /// it takes the manager's asset for that ID, or null when the deposit names none. Either
        /// branch ends in one OnAssetChanged call, directly or through OnBuildingAssetChanged.
        /// </summary>
        private void OnResourceDepositAssetChanged(bool withAsk)
        {
            NewBuildingAsset = null;
            if (ResourceDepositAsset && ResourceDepositAsset.Data.DefaultBuilding.Length > 0)
            {
                if ((bool)BuildingAsset &&
                    BuildingAsset.Data.ID.Equals(ResourceDepositAsset.Data.DefaultBuilding))
                {
                    NewBuildingAsset = BuildingAsset;
                }
                else
                {
                    NewBuildingAsset =
                        BuildingManager.GetBuildingAsset(ResourceDepositAsset.Data.DefaultBuilding);
                }
            }

            if (BuildingAsset != NewBuildingAsset)
            {
                BuildingAsset = NewBuildingAsset;
                OnBuildingAssetChanged();
                return;
            }
            
            DoAskForChangeBuildingAsset = -1f;
            OnAssetChanged();
        }

        /// <summary>
        /// Clears BuildingToPlace and its asset unless both assets exist, the name is non-empty,
        /// the deposit lists it as optional and the manager resolves it.
        /// </summary>
        private void CheckBuildingToPlace()
        {
            void ClearBuildingToPlace()
            {
                BuildingToPlace = "";
                BuildingToPlaceAsset = null;
            }

            if (ResourceDepositAsset == null || BuildingAsset == null ||
                string.IsNullOrEmpty(BuildingToPlace) ||
                !ResourceDepositAsset.Data.OptionalBuildingsList.Contains(BuildingToPlace))
            {
                ClearBuildingToPlace();
                return;
            }

            if (BuildingToPlace != null && BuildingToPlace.Length > 0)
            {
                var newAsset = BuildingManager.GetBuildingAsset(BuildingToPlace);
                if (newAsset == null)
                {
                    ClearBuildingToPlace();
                    return;
                }

                BuildingToPlaceAsset = newAsset;
            }
        }

        private void OnBuildingAssetChangedByUser()
        {
            ResetVisualObjectTransform(true);
            OnBuildingAssetChanged();
        }

        /// <summary>
        /// Validates the optional building first, and lets the asset decide random rotation only
        /// when automatic setting is allowed.
        /// </summary>
        private void OnBuildingAssetChanged()
        {
            CheckBuildingToPlace();
            if ((bool)BuildingAsset && CanAutoSetRandomRotation)
            {
                RandomRotation = BuildingAsset.CanRandomRotate();
            }

            OnAssetChanged();
        }

        protected override void OnModelCreated()
        {
            // With DontRequireReceiver, BroadcastMessage calls EDITOR_ForceSetupPreview on each
            // component of this object and its children that defines it, and raises no error when
            // none does.
            gameObject.BroadcastMessage("EDITOR_ForceSetupPreview",
                SendMessageOptions.DontRequireReceiver);

            RefreshDerelictModulesView();
        }

        private void RefreshDerelictModulesView()
        {
            // ReferenceEquals is true only for a field that was never assigned, so a reference to
            // a destroyed controller is not looked up again; the later != null uses Unity's check
            // and treats that case as missing.
            if (ReferenceEquals(this.DerelictVisualController, null))
            {
                this.DerelictVisualController = VisualData.VisualObjectTransform
                    .GetComponent<PCWorldViewDerelictVisualController>();
            }

            if (this.DerelictVisualController != null)
            {
                this.DerelictVisualController.HideAllModules();
            }
            else
            {
                return;
            }

            // All modules are hidden first, then only the building's listed modules are shown;
            // with none listed, everything stays hidden.
            var wantedModules = new List<string>();
            if (BuildingAsset.Data.Modules != null && BuildingAsset.Data.Modules.Length > 0)
            {
                wantedModules.AddRange(BuildingAsset.Data.Modules);
            }

            if (wantedModules.Count == 0)
            {
                return;
            }

            this.DerelictVisualController.ShowModules(wantedModules);
        }

        /// <summary>
        /// Unlike CheckBuildingToPlace, this does not check the deposit's optional list. A name the
        /// manager cannot resolve leaves the asset null while the name stays set.
        /// </summary>
        private void OnBuildingToPlaceChanged()
        {
            if (ResourceDepositAsset == null || BuildingAsset == null ||
                BuildingToPlace == null || BuildingToPlace.Length <= 0)
            {
                BuildingToPlaceAsset = null;
            }
            else
            {
                BuildingToPlaceAsset = BuildingManager.GetBuildingAsset(BuildingToPlace);
            }

            OnAssetChanged();
        }

        /// <summary>
        /// Width is BuildingSize.x and length is BuildingSize.y; both are zero without an asset.
        /// </summary>
        public override int GetWidth()
        {
            if ((bool)BuildingAsset)
            {
                return BuildingAsset.Data.BuildingSize.x;
            }

            return 0;
        }

        public override int GetLength()
        {
            if ((bool)BuildingAsset)
            {
                return BuildingAsset.Data.BuildingSize.y;
            }

            return 0;
        }

        public override Vector2Int GetSize()
        {
            if ((bool)BuildingAsset)
            {
                return BuildingAsset.Data.BuildingSize;
            }

            return Vector2Int.zero;
        }

        /// <summary>
        /// An optional building's color takes precedence over the base building's; white is
        /// returned without an asset.
        /// </summary>
        public override Color GetPrimitiveColor()
        {
            if ((bool)BuildingAsset)
            {
                if ((bool)BuildingAsset && BuildingToPlaceAsset)
                {
                    return BuildingToPlaceAsset.PrimitiveColor;
                }

                return BuildingAsset.PrimitiveColor;
            }

            return Color.white;
        }

        /// <summary>
        /// Uses the same precedence for the prefab: the optional building's original prefab wins.
        /// </summary>
        public override GameObject GetPrefab()
        {
            if ((bool)BuildingAsset)
            {
                if ((bool)BuildingToPlaceAsset)
                {
                    return BuildingToPlaceAsset.GetOriginalPrefab();
                }

                return BuildingAsset.GetOriginalPrefab();
            }

            return null;
        }

        /// <summary>
        /// The ID falls back to the asset name when it is empty, and an optional building appends
        /// its own ID: base "A" with optional "B" gives "A_B". Without a building asset the key is
        /// an empty string.
        /// </summary>
        public override string GetAssetID()
        {
            bool hasBuildingAsset = BuildingAsset;
            string key = null;
            if (hasBuildingAsset)
            {
                key = BuildingAsset.Data.ID;
                if (key.Length <= 0)
                {
                    key = BuildingAsset.name;
                }

                if (BuildingToPlaceAsset)
                {
                    key = key + "_" + BuildingToPlaceAsset.Data.ID;
                }
            }
            else
            {
                key = "";
            }

            return key;
        }

        public void Setup(PC.TerrainGrid.PCTerrainGridController terrainGridController, Vector3 position)
        {
            TerrainGridController = terrainGridController;
            transform.position = position;
        }

        /// <summary>
        /// Floors x and z to grid cells, so (2.7, y, -0.2) gives (2, -1).
        /// </summary>
        private Vector2Int GetPosition()
        {
            var pos = transform.position;
            return new Vector2Int(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.z));
        }

        /// <summary>
        /// Refreshing the model reruns the full building-asset change path.
        /// </summary>
        protected override void OnRefreshModel()
        {
            OnBuildingAssetChanged();
        }

        /// <summary>
        /// Removes the reveal handler added by RefreshVisibility, so a destroyed block is not
        /// called back, then drops the instance reference.
        /// </summary>
        private void OnDestroy()
        {
            if ((bool)Building && Building.Asset.Data.HiddenInFog && (bool)RelatedStructureInstance)
            {
                RelatedStructureInstance.EventVisibilityFirstRevealed -= RefreshVisibility;
            }

            RelatedStructureInstance = null;
        }
    }
}
