/*
 * Manages one placeable block on the terrain grid. It creates and cleans up the visual model taken
 * from a prefab, snaps the block to grid tiles and terrain height, applies rotation and scale,
 * fits the colliders, and can optionally align the model to the ground. Callers go through Refresh
 * or UpdateSnappedPositionAndRotation, which call SetObjectToBuild to build or rebuild the model,
 * then snap, rotate and scale it, and save the visual transform into serialized fields.
 * SetObjectToBuild restores the model from those same fields the next time it is built. Derived
 * block types supply the size, prefab, asset id, colour and placement rules through virtual
 * overrides. All these steps share the model state stored on the StructureBlockVisualData
 * component.
 */
using PC.TerrainGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Random = UnityEngine.Random;


namespace PC.WorldView
{
    /// <summary>
    /// Base MonoBehaviour for grid-placed structure blocks. Scene initialization calls
    /// TryInitialize on it after PrepareForGame has registered it. TypeToLayer gives a non-zero
    /// layer only for the exact BuildingBlockComponent, ResourcesBlockComponent and
    /// RoadBlockComponent types.
    /// </summary>
    [Serializable]
    public class StructureBlockComponent :
            MonoBehaviour
        ,   ISceneInitializable
    {
        #region Primitives Fields

        /// <summary>
        /// Renderer shown while no prefab model exists. SetObjectToBuild turns it on or off only
        /// when it is a direct child of this block, and the clean-up sweep never destroys it.
        /// </summary>
        [Header("BLOCK CONFIG")]

        public MeshRenderer DefaultBockPlaceholderRenderer;

        /// <summary>
        /// Holds the shared model state: the instantiated visual transform, its renderers, its
        /// child prefabs and the last asset names. RecreateVisualData adds this component when it
        /// is missing, and most methods expect it to be present.
        /// </summary>
        [SerializeField]
        public StructureBlockVisualData VisualData;

        /// <summary> BoxCollider of Structure to use for collision detection, while placing building on terrain in editor. </summary>
        [SerializeField]
        [BlockFieldToCopy]
        public BoxCollider BlockBoxCollider;

        [SerializeField]
        GameObject CollisionMarkerObject;

        /// <summary>
        /// When set, SetObjectToBuild notifies it after a neighbour-driven rotation change.
        /// CountVisibleObjectBoxPosition then skips grid snapping and returns this block's own
        /// position.
        /// </summary>
        [SerializeField]
        [BlockFieldToCopy]
        public RoadPathSegmentComponent RoadPathSegmentAsProvider;

        [field: SerializeField] public bool DestroyCollidingObject { get; private set; }

        protected PCStructureInstance RelatedStructureInstance;

        public PCStructureInstance GetRelatedStructureInstance()
        {
            return RelatedStructureInstance;
        }

        #endregion
        #region Csharp Events

        public System.Action BeforeCreatingViewEvent;

        /// <summary>
        /// Hide flag that SetObjectToBuild applies to newly instantiated transparent materials.
        /// Derived classes can override it.
        /// </summary>
        public virtual HideFlags DefaultHideFlag => HideFlags.None;

        #endregion
        #region Transformation

        /// <summary>
        /// When on and CanChangeRotation allows it, RotationIndex is redrawn from a position-seeded
        /// random value each time the model is built or the block moves.
        /// </summary>
        [Header("STRUCTURE TRANSFORM")]

        [BlockFieldToCopy]
        public bool RandomRotation = false;

        /// <summary>
        /// Quarter-turn index around Y. UpdateRotation turns it into degrees, so index 3 gives 270.
        /// Odd or even values also decide whether the footprint's width and length are swapped
        /// during snapping.
        /// </summary>
        [Range(0, 3)]
        [BlockFieldToCopy]
        public int RotationIndex = 0;

        /// <summary>
        /// Lets the ground alignment treat the shallow water surface as flat ground. It only does
        /// this for blocks that snap to the water surface.
        /// </summary>
        [BlockFieldToCopy]
        public bool TreatWaterAsGroundWhenOnSurfaceEnabled = true;
        /// <summary>
        /// In edit mode only, tilts the visual model so its up axis matches the sampled terrain
        /// normal. It also places the model at ground height plus SinkIntoTheGround.
        /// </summary>
        [BlockFieldToCopy]
        public bool AlignToGroundNormalVector = false;

        /// <summary>
        /// Added to the sampled ground height in PerformAlignToGround. With ground at 5, a value of
        /// -0.2 puts the model at 4.8.
        /// </summary>
        [BlockFieldToCopy]
        public float SinkIntoTheGround = 0.0f;
        /// <summary>
        /// Set whenever the block transform has changed, and consumed once per
        /// UpdateSnappedPositionAndRotation pass, so alignment runs only after a change.
        /// </summary>
        private bool RefreshAlignToGround = false;

        /// <summary>
        /// Saved local rotation of the model's root child, in Euler angles, recorded after
        /// alignment. TryApplyRootTransformForAlign restores it when the model is rebuilt in edit
        /// mode.
        /// </summary>
        [BlockFieldToCopy]
        public Vector3 OriginalVisualRootRotationForAlign = Vector3.zero;
        [BlockFieldToCopy]
        public Vector3 OriginalVisualRootPositionForAlign = Vector3.zero;

        /// <summary>
        /// When off, ApplyChildTransformations empties the cache instead of applying it, so stored
        /// child poses are lost the next time the model is built.
        /// </summary>
        public bool RememberChildTransformations = false;
        /// <summary>
        /// Maps a child prefab's GameObject name to its saved local pose. Entries are matched by
        /// name against ChildVisualObjectPrefabs, so duplicate child names resolve to the first
        /// match.
        /// </summary>
        [BlockFieldToCopy]
        public SerializableDictionary<string, ChildTransformationData> ChildNameToTransformation 
            = new SerializableDictionary<string, ChildTransformationData>();

        /// <summary>
        /// Serializable local position, scale and rotation of one child of the visual model.
        /// </summary>
        [Serializable]
        public class ChildTransformationData
        {
            public Vector3 VisualObjectPosition = Vector3.zero;
            public Vector3 VisualObjectScale = Vector3.one;
            public Quaternion VisualObjectRotation = Quaternion.identity;

            /// <summary>
            /// Copies local rather than world values, because the values are reapplied relative to
            /// the same parent.
            /// </summary>
            public ChildTransformationData(Transform sourceTransform)
            {
                VisualObjectPosition = sourceTransform.localPosition;
                VisualObjectScale = sourceTransform.localScale;
                VisualObjectRotation = sourceTransform.localRotation;
            }

            public ChildTransformationData(Vector3 pos, Vector3 scale, Quaternion rot)
            {
                VisualObjectPosition = pos;
                VisualObjectScale = scale;
                VisualObjectRotation = rot;
            }
        }

        /// <summary> PrevRotationIndex for not recalculating transform, when nothing has changed. </summary>
        [NonSerialized]
        private int PrevRotationIndex = -1;

        /// <summary>
        /// Grid-snapped world position of the block. A zero vector is read as "not yet snapped",
        /// which forces a recalculation and a fallback to the transform's position.
        /// </summary>
        [BlockFieldToCopy]
        [HideInInspector]
        public Vector3 SnappedPosition = Vector3.zero;

        /// <summary>
        /// Terrain height from the last full snap. It is kept separately from SnappedPosition.y
        /// because that value is then clamped to water or minimum heights. The deep-water check
        /// compares against this unclamped height.
        /// </summary>
        [SerializeField]
        [BlockFieldToCopy]
        protected float GroundHeight = 0;

        /// <summary>
        /// Saved local pose of the instantiated model. SetObjectToBuild applies it to a new
        /// instance, and the save step compares it with the live model to detect edits.
        /// </summary>
        [BlockFieldToCopy]
        public Vector3 VisualObjectPosition = Vector3.zero;

        [BlockFieldToCopy]
        public Quaternion VisualObjectRotation = Quaternion.identity;

        [BlockFieldToCopy]
        public Vector3 VisualObjectScale = Vector3.one;

        /// <summary>
        /// Set by OnAssetChanged and cleared when SetObjectToBuild starts a real instantiation.
        /// </summary>
        public bool WasAssetChanged { get; set; }

        public bool IsSelected { get; set; }
        /// <summary>
        /// Only ever reset to false in the code shown. Together with IsCollideWithOther it decides
        /// whether a zero snapped position requests a collision refresh.
        /// </summary>
        private bool WasCollideWithOther = false;
        /// <summary>
        /// Raised whenever the visual transform is saved after a change or a collision needs
        /// recomputing, so other systems can react.
        /// </summary>
        public bool DoRefreshCollision { get; set; } = false;
        /// <summary>
        /// Set when placement rules fail, such as terrain below deep water for a block that cannot
        /// sit there. TryInitialize rebuilds the renderer lists when it is true after Initialize.
        /// </summary>
        public bool IsCollideWithOther { get; set; }

        #endregion
        #region Initialization

        /// <summary>
        /// Serialized so it survives reloads. While false, the next SetObjectToBuild only clears
        /// leftover models and sets it, and builds nothing. That is why RefreshModel calls
        /// SetObjectToBuild twice.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        protected bool FirstInitialize;

        [NonSerialized]
        private bool IsDuringGame;
        /// <summary>
        /// Makes the soft clean in SetObjectToBuild, the one that leaves the existing model in
        /// place, run once per built model rather than on every refresh.
        /// </summary>
        [NonSerialized]
        private bool WasFirstSoftClean = false;

        protected PCTerrainGridController TerrainGridController { get; set; }

        /// <summary>
        /// Lazily evaluated cache: null means not yet computed. The setter writes through, so
        /// OnAssetChanged and the snap path can store a fresh value directly.
        /// </summary>
        [NonSerialized]
        private bool? _CachedCanPlaceOnDeepWater;
        protected bool CachedCanPlaceOnDeepWater
        {
            get
            {
                if (_CachedCanPlaceOnDeepWater == null)
                    _CachedCanPlaceOnDeepWater = CanPlaceOnDeepWater();
                return (bool)_CachedCanPlaceOnDeepWater;
            }
            set { _CachedCanPlaceOnDeepWater = value; }
        }

        /// <summary>
        /// Same lazy cache pattern as the deep-water flag, for CanPlaceOnTile. The snap path reads
        /// it only when deep-water placement is allowed.
        /// </summary>
        [NonSerialized]
        private bool? _CachedCanPlaceOnTile;
        protected bool CachedCanPlaceOnTile
        {
            get
            {
                if (_CachedCanPlaceOnTile == null)
                    _CachedCanPlaceOnTile = CanPlaceOnTile();
                return (bool)_CachedCanPlaceOnTile;
            }
            set { _CachedCanPlaceOnTile = value; }
        }

        /// <summary> Used on starting new game to reset all cache values. </summary>
        [RuntimeInitializeOnLoadMethod(loadType: RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            // Registered for SubsystemRegistration so the per-frame instantiate counters start at
            // zero in each play session, even when domain reload is disabled.
            LastInstantiateCount = 0;
            LastInstantiateFrame = 0;
            LastInstantiateChangedTimestamp = 0;
        }

        #endregion
        #region Initialization - Helpers

        /// <summary>
        /// Same reset as at session start. Call it when a mass placement should restart counting.
        /// </summary>
        public static void ResetLastInstantiateFrame()
        {
            LastInstantiateCount = 0;
            LastInstantiateFrame = 0;
            LastInstantiateChangedTimestamp = 0;
        }

        /// <summary>
        /// Unity-aware null checks (SafeIsUnityNull) also treat destroyed components as missing.
        /// </summary>
        private bool ExistPrefabModificator => !VisualData.SafeIsUnityNull() && !VisualData.PrefabModificator.SafeIsUnityNull();
        /// <summary>
        /// A prefab modificator that needs neighbour checks takes over the rotation, so random
        /// rotation is blocked and only TryFixRotationIndexByNeighborsExistences can set the index.
        /// </summary>
        protected virtual bool CanChangeRotation()
        {
            if(ExistPrefabModificator)
            {
                if(VisualData.PrefabModificator.NeedToCheckNeighborsExistences())
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns whether the value actually changed. Callers use this to decide whether a
        /// dependent refresh, such as road deposits, is needed.
        /// </summary>
        public bool SetRotationIndex(int newRotationIndex)
        {
            if(RotationIndex != newRotationIndex)
            {
                RotationIndex = newRotationIndex;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Placement and sizing hooks for derived block types. With these defaults, deep water is
        /// forbidden, tiles are allowed, and there is no water-surface snapping and no footprint.
        /// </summary>
        protected virtual bool CanPlaceOnDeepWater() { return false; }
        protected virtual bool CanPlaceOnTile() { return true; }
        protected virtual bool SnapToWaterSurface => false;
        protected virtual string[] GetFootprint() { return null; }
        public virtual bool PrefabUseLegacyWorldScale()
        {
            return false;
        }

        public bool CanAutoSetRandomRotation => false;
        private bool CanEditRotationIndex => CanChangeRotation() && !RandomRotation;

        #endregion
        #region Initialization - Others

        /// <summary>
        /// Called before the game starts. In play mode it caches the controller singleton, queues
        /// this block for scene initialization, and resets renderer layers to layer 0 through
        /// RefreshLayer(false).
        /// </summary>
        public void PrepareForGame()
        {
            IsDuringGame = true;

            TerrainGridController = PCTerrainGridController.Instance;
            if (Application.isPlaying)
            {
                TerrainGridController.SceneInitializator.RegisterToInitialize(this);

                if (gameObject != null && gameObject.transform != null && VisualData)
                {
                    RefreshLayer(false);
                }
            }
        }

        /// <summary> Initialize object on starting the game. </summary>
        public void TryInitialize()
        {
            // Runs only in play mode. Any exception from Initialize is logged, and the whole
            // GameObject is destroyed rather than left half-initialized.
            if (Application.isPlaying)
            {
                try
                {
                    // Cleared first, so the check below reflects only what Initialize found.
                    IsCollideWithOther = false;

                    Initialize();

                    if (IsCollideWithOther) 
                    { 
                        // Rebuilds the renderer and child-prefab lists from the whole block
                        // hierarchy, not just the visual model. Renderers on layer 15 and above
                        // are excluded, and the model root itself is excluded from the child list.
                        VisualData.VisualObjectRenderers.Clear();
                        VisualData.VisualObjectRenderers.AddRange(GetComponentsInChildren<MeshRenderer>().Where(
                            mr => mr.gameObject.layer < 15));

                        VisualData.ChildVisualObjectPrefabs.Clear();
                        VisualData.ChildVisualObjectPrefabs.AddRange(GetComponentsInChildren<PCVisibleObjectPrefabProperties>()
                            .Where(obj => obj.transform != VisualData.VisualObjectTransform));
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    Destroy(gameObject);
                }
            }
        }

        /// <summary> Called from child classes inside initialization method. Used to make sure that all important initialization methods are run. </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Renames the GameObject, marks the asset as changed, and recomputes both placement
        /// caches, because a new asset can carry different placement rules.
        /// </summary>
        public virtual void OnAssetChanged() 
        {
            UpdateObjectName();
            WasAssetChanged = true;
            CachedCanPlaceOnDeepWater = CanPlaceOnDeepWater();
            CachedCanPlaceOnTile = CanPlaceOnTile();
        }

        #endregion
        #region Abstract Methods

        public virtual int GetWidth()
        {
            return 0;
        }

        public virtual int GetLength()
        {
            return 0;
        }

        /// <summary>
        /// Footprint in tiles: x is width and y is length. If either is 0, snapping is skipped and
        /// the placeholder path in UpdateSnappedPositionAndRotation is taken.
        /// </summary>
        public virtual Vector2Int GetSize()
        {
            return Vector2Int.zero;
        }

        public virtual Color GetPrimitiveColor()
        {
            return Color.white;
        }

        /// <summary>
        /// Null from the base class makes SetObjectToBuild show the placeholder instead of a model.
        /// </summary>
        public virtual GameObject GetPrefab()
        {
            return null;
        }

        /// <summary>
        /// Lower bound for the snapped Y after water clamping.
        /// </summary>
        public virtual float GetMinimumHeightPosition()
        {
            return 0;
        }

        /// <summary>
        /// Used for the object name and to detect an asset change when the prefab reference is the
        /// same. An empty id produces an "Unknown" name.
        /// </summary>
        public virtual string GetAssetID()
        {
            return "";
        }

        #endregion
        #region Update Methods

        /// <summary> Force the object to update the visual model, position and rotation. </summary>
        public virtual void Refresh()
        {
            // Play-mode entry point. It recreates VisualData if it was lost, then runs the snap
            // pass with inEditor false. That makes the pass always resnap and treat collision as
            // needing a refresh.
            if (Application.isPlaying)
            {
                if (!VisualData)
                    RecreateVisualData();

                UpdateSnappedPositionAndRotation(false);
            }
        }

        /// <summary>
        /// Main per-refresh pass. It ensures the model exists, snaps it to the grid and terrain,
        /// applies water and height limits, fixes rotation from neighbours or randomness, rescales
        /// the model and fits its colliders, aligns it to the ground, and saves the resulting
        /// visual transform when anything changed.
        /// </summary>
        public virtual void UpdateSnappedPositionAndRotation(bool inEditor)
        {
            // A null instance name means VisualData was never set up, so the whole pass is
            // skipped. An empty string is a valid state.
            if (VisualData.VisualPrefabInstanceName == null) return; 

            // Only the editor path takes the scene's edit-mode controller; in play mode it stays
            // null and the !inEditor short-circuits keep the call from Refresh from reading it.
            PCTerrainGridControllerInEditMode ChosenTerrainGridController = inEditor ? FindObjectOfType<PCTerrainGridControllerInEditMode>() : null;

            var thisTransform = transform;

            Vector3 objectPosition = thisTransform.position;
            Vector2Int size = GetSize();
            int width = size.x;
            int length = size.y;
            GameObject prefab = GetPrefab();

            // Read before any writes, because this method moves and rotates the transform itself
            // and must know whether the user or another system changed it first.
            bool transformHasChanged = thisTransform.hasChanged;
            if (!BlockBoxCollider)
            {
                BlockBoxCollider = gameObject.GetOrAddComponent<BoxCollider>();
            }

            if (width > 0 && length > 0)
            {
                // Builds or rebuilds the model before snapping, so the collider fitting and scale
                // steps below work on the current instance.
                SetObjectToBuild(prefab, width, length, GetPrimitiveColor());

                bool doRefreshCollision = transformHasChanged || !inEditor || ChosenTerrainGridController.DoRefreshCollision || ChosenTerrainGridController.WasJustRefreshedCollision;

                // Update snapped position
                int tempWidth = width;
                int tempLength = length;
                // For quarter-turn rotations the footprint swaps axes. A 2x3 block at index 1 is
                // snapped as 3x2.
                if(PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(RotationIndex))
                {
                    tempWidth = length;
                    tempLength = width;
                }

                bool wasJustRefreshed = true;
                bool hasAnyTerrainChanged = false;
                // Play mode always takes this branch. In the editor it is taken only when the
                // transform moved or the controller just refreshed collision over dirty terrain.
                // Otherwise the snap uses the already-refreshed terrain data.
                if(transformHasChanged || !inEditor || (ChosenTerrainGridController.WasJustRefreshedCollision && ChosenTerrainGridController.IsSomeTerrainDirty))
                {
                    wasJustRefreshed = false;
                    hasAnyTerrainChanged = true;
                }


                // A zero SnappedPosition also forces a snap, which covers a block that has never
                // been snapped.
                if (!wasJustRefreshed || doRefreshCollision || SnappedPosition.IsZero())
                {
                    // Forces UpdateRotation to reapply the rotation after a new snap, even if
                    // RotationIndex did not change.
                    PrevRotationIndex = -1;

                    bool snapToWaterSurface = SnapToWaterSurface;
                    SnappedPosition = TerrainGridController.CalculateSnappedCenterPosition(objectPosition, tempWidth, tempLength, 
                        wasJustRefreshed, snapToWaterSurface);

                    // Ground height is taken only from a fresh terrain read, before any clamping
                    // below.
                    if (!wasJustRefreshed)
                        GroundHeight = SnappedPosition.y;

                    CachedCanPlaceOnDeepWater = CanPlaceOnDeepWater();
                    CachedCanPlaceOnTile = CanPlaceOnTile();
                }

                if (!CachedCanPlaceOnDeepWater)
                {
                    // Marks a collision if the unclamped ground is under deep water, then raises
                    // the snapped Y to the deep-water level. For example, with ground at -3 and
                    // the deep level at -1, the flag is set and Y becomes -1.
                    if(GroundHeight < TerrainGridController.WaterManager.DeepWaterLevel)
                    {
                        IsCollideWithOther = true;
                    }

                    if (!wasJustRefreshed && SnappedPosition.y < TerrainGridController.WaterManager.DeepWaterLevel)
                        SnappedPosition.y = TerrainGridController.WaterManager.DeepWaterLevel;
                }
                else if (!CachedCanPlaceOnTile)
                {
                    // Reached only when deep water is allowed but tiles are not, so such a block
                    // always counts as colliding here.
                    IsCollideWithOther = true;
                }

                float minimumHeightPosition = GetMinimumHeightPosition();

                if (SnappedPosition.y < minimumHeightPosition)
                    SnappedPosition.y = minimumHeightPosition;

                // Water-surface blocks never sit below the shallow water level, even when the
                // minimum height allows it.
                if (SnapToWaterSurface && SnappedPosition.y < TerrainGridController.WaterManager.ShallowWaterLevel)
                    SnappedPosition.y = TerrainGridController.WaterManager.ShallowWaterLevel;

                bool fixedRotationIndexByNeighbor = false;
                if (doRefreshCollision)
                {
                    // Passes length as the neighbour search size, and does so only when collision
                    // is being refreshed.
                    if (TryFixRotationIndexByNeighborsExistences(size: length))
                    {
                        fixedRotationIndexByNeighbor = true;
                    }
                }

                // Moves the transform only when the snapped position really differs. This also
                // counts as a terrain change, so a random rotation is redrawn for the new spot.
                if (!SnappedPosition.IsAlmostEqual(objectPosition))
                {
                    hasAnyTerrainChanged = true;
                    thisTransform.position = SnappedPosition;

                    // In the editor, a neighbour-driven rotation at a new position makes the whole
                    // controller refresh collision, because neighbouring blocks may need to
                    // re-evaluate.
                    if ((inEditor) && fixedRotationIndexByNeighbor)
                        ChosenTerrainGridController.DoRefreshCollision = true;
                }

                // Other
                if (hasAnyTerrainChanged)
                    TryUpdateRandomRotationIndex();

                UpdateRotation();
            }
            else
            {
                // Blocks with no footprint are not snapped. They adopt their own position as the
                // snapped one, and the size is treated as 1x1 for the collider fitting below.
                if (!SnappedPosition.IsAlmostEqual(objectPosition))
                {
                    SnappedPosition = thisTransform.position;
                    TryUpdateRandomRotationIndex();
                }

                SetObjectToBuild(null, 0, 0, Color.black);
                width = length = 1;
            }
            // Still zero after the branches above, for example a block placed exactly at the
            // origin. It falls back to the transform position and, if a collision was flagged,
            // asks for a collision refresh.
            if (SnappedPosition.IsZero())
            {
                SnappedPosition = thisTransform.position;
                if (VisualData.VisualObjectTransform)
                {
                    if(IsCollideWithOther || WasCollideWithOther)
                    {
                        DoRefreshCollision = true;
                        if(inEditor) { ChosenTerrainGridController.DoRefreshCollision = true; }
                    }
                }
            }

            // Scale displayed object
            if (!VisualData.VisualObjectTransform.SafeIsUnityNull() && !VisualData.IsPrimitive)
            {
                // Target scale, chosen in priority order. A manually changed model keeps its scale
                // and counts as a change. A modificator that drives the root's scale also keeps
                // it. A legacy prefab gets the prefab scale times the world rescaler. Otherwise
                // the current scale stays.
                Vector3 visualObjectTargetScale = VisualData.VisualObjectTransform.localScale;
                if(VisualData.VisualObjectTransform.hasChanged)
                {
                    transformHasChanged = true;
                    visualObjectTargetScale = VisualData.VisualObjectTransform.localScale;
                }
                else if(VisualData.VisualObjectModificator && VisualData.VisualObjectModificator.Scales.Any(s => s.TargetTransforms.Contains(VisualData.VisualObjectTransform)))
                {
                    visualObjectTargetScale = VisualData.VisualObjectTransform.localScale;
                }
                else if (PrefabUseLegacyWorldScale())
                    visualObjectTargetScale = (prefab ? prefab.transform.localScale : Vector3.one) * TerrainGridController.TerrainGridManager.LegacyWorldRescaler;

                // Collider fitting depends on the model's scale, so the colliders are refitted
                // whenever the scale is rewritten. The model's hasChanged is then cleared so the
                // next pass does not rescale again.
                if (transformHasChanged || !VisualData.VisualObjectTransform.localScale.IsAlmostEqual(visualObjectTargetScale))
                {
                    VisualData.VisualObjectTransform.localScale = visualObjectTargetScale;
                    TryFixColliderTransform(width, length);

                    VisualData.VisualObjectTransform.hasChanged = false;
                }
            }

            //Save transform
            if (!thisTransform.hasChanged && !VisualData.VisualObjectTransform.SafeIsUnityNull())
            {
                // Compares the saved pose with the live model and its children. Any difference
                // marks the block transform as changed, so the save step below runs even when only
                // the model was edited.
                bool wasTransformModified = (!(VisualObjectPosition.IsAlmostEqual(VisualData.VisualObjectTransform.localPosition)
                    && VisualObjectScale.IsAlmostEqual(VisualData.VisualObjectTransform.localScale)
                    && VisualObjectRotation.eulerAngles.IsAlmostEqual(VisualData.VisualObjectTransform.localRotation.eulerAngles)
                    && !ChildTransformsHasChanges()));

                if (wasTransformModified)
                    thisTransform.hasChanged = true;
            }

            // Every change requests ground alignment. The flag is cleared after one attempt,
            // whether or not alignment actually ran.
            if(thisTransform.hasChanged)
            {
                MarkToRefreshAlignToGround();
            }

            // Update AlignToGround
            if (RefreshAlignToGround)
            {
                // Alignment runs only outside play mode and only when the option is enabled. The
                // root pose is saved afterwards so a rebuilt model can restore it.
                if (!Application.isPlaying && AlignToGroundNormalVector)
                {
                    if (!VisualData.VisualObjectTransform.SafeIsUnityNull())
                    {
                        GetGroundHeightAndNormalForAlign(out float tempGroundHeight, out Vector3 tempGroundNormal);
                        PerformAlignToGround(tempGroundHeight, tempGroundNormal);

                        SaveRootTransformForAlign();
                    }
                }
                RefreshAlignToGround = false;
            }

            //Nothing was changed
            if (!thisTransform.hasChanged)
            {
                // Early exit: with no change, nothing is saved and no refresh is signalled.
                return;
            }

            // Something was changed

            // Save visual object transform
            if (!VisualData.VisualObjectTransform.SafeIsUnityNull())
            {
                if (VisualData.VisualObjectModificator)
                {
                    // Lets the modificator recompute its effects for the new transform before the
                    // pose is saved.
                    VisualData.VisualObjectModificator.ForceRefresh();
                }

                DoRefreshCollision = true;
                if (inEditor)
                {
                    ChosenTerrainGridController.DoRefreshCollision = true;
                }

                SaveVisualObjectTransform();
            }

            // Clears the change flags on the block and its child prefabs, so the same edit is not
            // detected again on the next pass.
            thisTransform.hasChanged = false;
            VisualData.ChildVisualObjectPrefabs.ForEach(c =>
            {
                if(c)
                    c.transform.hasChanged = false;
            });

        }

        /// <summary>
        /// Samples a smoothed 1x1 area under the model's world position. For surface-snapping
        /// blocks over water, the result becomes the flat shallow water level.
        /// </summary>
        public void GetGroundHeightAndNormalForAlign(out float height, out Vector3 normal)
        {
            Vector2Int tempVect = new Vector2Int(1, 1);
            height = TerrainGridController.GetSmoothedTerrainHeightAndNormalAtPosition(VisualData.VisualObjectTransform.position, tempVect, tempVect, out normal);

            if(TreatWaterAsGroundWhenOnSurfaceEnabled && SnapToWaterSurface && height <= TerrainGridController.WaterManager.ShallowWaterLevel)
            {
                height = TerrainGridController.WaterManager.ShallowWaterLevel;
                normal = Vector3.up;
            }
        }

        /// <summary>
        /// Rotates by the delta between the current up axis and the normal, so the existing yaw is
        /// kept. X and Z are left unchanged.
        /// </summary>
        void PerformAlignToGround(float groundHeight, Vector3 groundNormal)
        {
            Transform visualRoot = VisualData.VisualObjectTransform;

            // Align Rotation to normal vector
            Quaternion tempQuat = Quaternion.FromToRotation(visualRoot.up, groundNormal);
            visualRoot.rotation = tempQuat * visualRoot.rotation;

            // Align position to ground height, without sinking
            Vector3 tempPosition = visualRoot.position;
            visualRoot.position = new Vector3(tempPosition.x, groundHeight + SinkIntoTheGround, tempPosition.z);
        }

        /// <summary>
        /// Edit mode only, and only with alignment on. It records the root child's local pose for
        /// TryApplyRootTransformForAlign.
        /// </summary>
        void SaveRootTransformForAlign()
        {
            if (AlignToGroundNormalVector == false)
                return;
            if (Application.isPlaying)
                return;

            Transform visualRoot = VisualData.VisualObjectRoot;
            if (!visualRoot)
                return;

            OriginalVisualRootRotationForAlign = visualRoot.localRotation.eulerAngles;
            OriginalVisualRootPositionForAlign = visualRoot.localPosition;
        }

        /// <summary>
        /// Restores the aligned root pose onto a newly built model. It uses the same gating as the
        /// save, so both act only in edit mode with alignment enabled.
        /// </summary>
        void TryApplyRootTransformForAlign()
        {
            if (AlignToGroundNormalVector == false)
                return;
            if (Application.isPlaying)
                return;

            Transform rootTransform = VisualData.VisualObjectRoot;
            if (!rootTransform)
                return;

            rootTransform.localRotation = Quaternion.Euler(OriginalVisualRootRotationForAlign);
            rootTransform.localPosition = OriginalVisualRootPositionForAlign;
        }

        void MarkToRefreshAlignToGround()
        {
            RefreshAlignToGround = true;
        }

        /// <summary>
        /// Copies the live model's local pose into the serialized fields that SetObjectToBuild
        /// reapplies on the next build.
        /// </summary>
        void SaveVisualObjectTransform()
        {
            if (VisualData != null && !VisualData.VisualObjectTransform.SafeIsUnityNull())
            {
                VisualObjectPosition = VisualData.VisualObjectTransform.localPosition;
                VisualObjectRotation = VisualData.VisualObjectTransform.localRotation;
                VisualObjectScale = VisualData.VisualObjectTransform.localScale;
            }
            SaveChildTransformationsCache();
        }

        /// <summary>
        /// Resets the saved pose to identity and clears the child cache. The live model is changed
        /// only when forceOverrideCurrent is true.
        /// </summary>
        public void ResetVisualObjectTransform(bool forceOverrideCurrent = false)
        {
            VisualObjectPosition = Vector3.zero;
            VisualObjectScale = Vector3.one;
            VisualObjectRotation = Quaternion.identity;
            ClearChildTransformationsCache();

            if (forceOverrideCurrent && VisualData != null && !VisualData.VisualObjectTransform.SafeIsUnityNull())
            {
                VisualData.VisualObjectTransform.localPosition = VisualObjectPosition;
                VisualData.VisualObjectTransform.localScale = VisualObjectScale;
                VisualData.VisualObjectTransform.localRotation = VisualObjectRotation;
            }
        }

        /// <summary>
        /// Skipped when the index equals the last applied one. Setting PrevRotationIndex to -1
        /// elsewhere forces the rotation to be reapplied.
        /// </summary>
        public void UpdateRotation()
        {
            if (PrevRotationIndex == RotationIndex)
                return;

            transform.localRotation = Quaternion.Euler(0, RotationIndex * 90, 0);
            PrevRotationIndex = RotationIndex;
        }

        /// <summary>
        /// Seeds Unity's Random through PCTerrainGridManager from the snapped position, then draws
        /// an integer from 0 to 3, since Random.Range excludes the upper bound for ints.
        /// </summary>
        void TryUpdateRandomRotationIndex()
        {
            if (RandomRotation && CanChangeRotation())
            {
                PCTerrainGridManager.SetRandomSeedForStructureRotation(SnappedPosition);
                RotationIndex = Random.Range(0, 4);
            }
        }

        /// <summary>
        /// Also used in edit mode, so it takes the controller instance valid for both runtime and
        /// editor. The VisualData it adds is marked not to be saved into builds.
        /// </summary>
        public void RecreateVisualData()
        {
            if (TerrainGridController == null)
            {
                TerrainGridController = PCTerrainGridController.RuntimeOrInEditorInstance;
            }

            if (VisualData.SafeIsUnityNull())
            {
                VisualData = gameObject.GetOrAddComponent<StructureBlockVisualData>();
                VisualData.hideFlags = HideFlags.DontSaveInBuild;
            }
        }

        #endregion
        #region Rotation Index Auto Change

        /// <summary>
        /// Delegates to the prefab modificator. It returns true whenever the modificator produced a
        /// result, even one that is negative or unchanged. A changed index also marks the road
        /// segment's deposits for a refresh.
        /// </summary>
        public bool TryFixRotationIndexByNeighborsExistences(
                bool ignoreCenter = true
            ,   bool ignoreDiagonal = true
            ,   int size = 1
        )
        {
            if (!ExistPrefabModificator)
                return false;

            if (VisualData.PrefabModificator.CalculateRotationIndexByNeighborsExistences(SnappedPosition, out int newRotationIndex
                , this, ignoreCenter, ignoreDiagonal, size))
            {
                if(newRotationIndex >= 0)
                {
                    if (SetRotationIndex(newRotationIndex))
                    {
                        if (RoadPathSegmentAsProvider)
                        {
                            RoadPathSegmentAsProvider.MarkToRefreshDeposits();
                        }
                    }
                }

                return true;
            }
            return false;
        }

        #endregion
        #region Visual Object Helpers

        /// <summary>
        /// Disables and re-enables the collider, leaving its enabled state as it was.
        /// </summary>
        public void ReenableCollider()
        {
            if (BlockBoxCollider)
            {
                BlockBoxCollider.enabled = !BlockBoxCollider.enabled;
                BlockBoxCollider.enabled = !BlockBoxCollider.enabled;
            }
        }

        /// <summary>
        /// Names the object from its asset id plus its footprint, such as "Mill (2x3)".
        /// LastUpdatedAssetName keeps this from running again until the id changes. The stored name
        /// includes the size suffix, so it is compared with the bare id.
        /// </summary>
        private void UpdateObjectName()
        {
            string newAssetName = GetAssetID();
            if (!VisualData.LastUpdatedAssetName.Equals(newAssetName))
            {
                if (newAssetName.Length <= 0)
                {
                    newAssetName = "Unknown - " + GetType();
                }
                else
                {
                    Vector2Int size = GetSize();
                    newAssetName += " (" + size.x + "x" + size.y + ")";
                }

                if (!name.Equals(newAssetName))
                {
                    name = newAssetName;
                }

                VisualData.LastUpdatedAssetName = newAssetName;
            }
        }

        /// <summary> Clean object from displayed model. </summary>
        /// <param name="remove"> Whether to remove object model from scene or only return script to default state. </param>
        /// <param name="leaveMaterials"> Whether to clean only the object transform, or also its possessed materials. </param>
        void CleanObjectToBuild(bool remove = true, bool leaveMaterials = false)
        {
            // With remove set, the instantiated model is destroyed, and optionally its cloned
            // materials too. Without it, only the clone sweep below runs, which leaves the current
            // model in place.
            if (remove)
            {
                if (!VisualData.VisualObjectTransform.SafeIsUnityNull())
                {
                    if (!leaveMaterials)
                    {
                        foreach (MeshRenderer mr in VisualData.VisualObjectRenderers)
                        {
                            if (!mr.SafeIsUnityNull())
                            {
                                foreach (Material mat in mr.sharedMaterials)
                                {
                                    if (!mat.SafeIsUnityNull())
                                    {
                                        string materialName = mat.name;
                                        // Destroy only material instances, names like "@aaaa_aaaa_(Clone)"
                                        if (materialName.Contains("(Clone)") && materialName[0] != '@')
                                        {
                                            DestroyImmediate(mat);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The renderer list and prefab reference are cleared before the GameObject is
                    // destroyed, so no stale entries point at it.
                    VisualData.VisualObjectRenderers.Clear();
                    VisualData.VisualPrefab = null;

                    if (!VisualData.VisualObjectTransform.gameObject.SafeIsUnityNull())
                        DestroyImmediate(VisualData.VisualObjectTransform.gameObject);
                }
            }

            // Destroy all remained clones of place holder visible object
            if ((VisualData.VisualPrefabInstanceName.Length <= 0 && !DefaultBockPlaceholderRenderer.SafeIsUnityNull()) ||
                (VisualData.VisualPrefabInstanceName.Length > 0 && VisualPrefabInstanceIsClone))
            {
                Transform[] allPossibleClones = GetComponentsInChildren<Transform>(true);

                // Walks backwards over all descendants, including inactive ones, but acts only on
                // direct children of this block.
                for (int i = allPossibleClones.Length - 1; i >= 0; i--)
                {
                    Transform possibleClone = allPossibleClones[i];
                    if (possibleClone && possibleClone.parent == transform)
                    {
                        // An empty instance name matches every direct child. Otherwise only
                        // children with the same name as the model are affected. The current
                        // model, the placeholder and anything named with "Point" are always kept.
                        if (VisualData.VisualPrefabInstanceName.Length <= 0 || possibleClone.name.Equals(VisualData.VisualPrefabInstanceName))
                        {
                            if (VisualData.VisualObjectTransform != possibleClone &&
                                (DefaultBockPlaceholderRenderer.SafeIsUnityNull() || DefaultBockPlaceholderRenderer.transform != possibleClone)
                                && !possibleClone.name.Contains("Point"))
                            {
                                // Destroy materials instances
                                if (!leaveMaterials)
                                {
                                    foreach (MeshRenderer mr in possibleClone.GetComponentsInChildren<MeshRenderer>())
                                    {
                                        foreach (Material mat in mr.sharedMaterials)
                                        {
                                            if (!mat.SafeIsUnityNull())
                                            {
                                                string materialName = mat.name;
                                                // Destroy only material instances, names like "@aaaa_aaaa_(Clone)"
                                                if (materialName.Contains("(Clone)") && materialName[0] != '@')
                                                {
                                                    DestroyImmediate(mat);
                                                }
                                            }
                                        }
                                    }
                                }

                                DestroyImmediate(possibleClone.gameObject);
                            }
                        }
                    }
                }
            }

            // Only a full removal clears the instance name and clone flag. A soft clean keeps
            // them, so the next build still recognises the existing model.
            if (remove)
            {
                VisualData.VisualPrefabInstanceName = "";
                VisualPrefabInstanceIsClone = false;
            }
        }

        /// <summary>
        /// Drops the prefab reference, so SetObjectToBuild cannot take its "same prefab" shortcut
        /// and performs a full rebuild.
        /// </summary>
        public void RefreshModel()
        {
            OnRefreshModel();
            VisualData.VisualPrefab = null;

            Vector2Int size = GetSize();
            int width = size.x;
            int length = size.y;
            if (width > 0 && length > 0)
            {
                // On a first build, SetObjectToBuild only clears and sets FirstInitialize. The
                // second call then actually creates the model.
                if (!FirstInitialize)
                    SetObjectToBuild(GetPrefab(), width, length, GetPrimitiveColor());

                SetObjectToBuild(GetPrefab(), width, length, GetPrimitiveColor());
            }
        }

        /// <summary> Force refresh the visual model, position and rotation for all StructureBlockComponent objects. </summary>
        public void RefreshAllModels()
        {
            // Includes inactive objects, and calls RefreshModel on every block in the loaded
            // scenes, not just this one.
            StructureBlockComponent[] StructureBlockComponentObjects = FindObjectsOfType<StructureBlockComponent>(true);

            for (int i = 0; i < StructureBlockComponentObjects.Length; i++)
            {
                StructureBlockComponentObjects[i].RefreshModel();
            }
        }

        /// <summary>
        /// Hooks for derived classes. OnRefreshModel runs before a forced rebuild, and
        /// OnModelCreated runs after a successful instantiation.
        /// </summary>
        protected virtual void OnRefreshModel() { }
        protected virtual void OnModelCreated() { }

        #endregion
        #region Remember instantiate counter to able instantiate structures on mass placement

        /// <summary>
        /// True when the model's instance name contains "(Clone)", the suffix Unity's Instantiate
        /// adds. This decides whether the clone sweep looks for leftovers by that name.
        /// </summary>
        private bool VisualPrefabInstanceIsClone = false;

        // ----------------------------
        // --- REMEMBER INSTANTIATE ---
        // ----------------------------

        private static int LastInstantiateCount = 0;
        /// <summary>
        /// Frame of the last instantiation. When a new frame begins, the per-frame counter is reset
        /// and a timestamp is taken.
        /// </summary>
        private static int LastInstantiateFrame = 0;
        private static float LastInstantiateChangedTimestamp = 0f;

        #endregion
        #region Visual Object Helpers - Model

        public void UpdateHideFlags(HideFlags flag)
        {
        }
        private void UpdateHideFlagsOnTransforms(bool withSetDirty, HideFlags flag)
        {
        }

        public float GetCurrentTime()
        {
            return Time.time;
        }

        /// <summary>
        /// Builds, keeps or replaces the visual model for the given prefab. A null prefab shows the
        /// placeholder instead. A rebuild creates the instance, restores its saved pose and scale,
        /// applies transparent materials when needed, fits the colliders and records the instance
        /// name.
        /// </summary>
        void SetObjectToBuild(GameObject prefab, int width, int length, Color primitiveColor)
        {
            if (VisualData.VisualPrefabInstanceName == null) return;

            // First run for this block: it clears leftover clones without touching materials,
            // marks the block as initialized and returns without building anything.
            if (!FirstInitialize)
            {
                CleanObjectToBuild(leaveMaterials: true);
                VisualData.VisualPrefabInstanceName = "";
                VisualPrefabInstanceIsClone = false;
                FirstInitialize = true;
                WasFirstSoftClean = false;
                WasCollideWithOther = false;
                return;
            }

            if (prefab)
            {
                string currentAssetName = GetAssetID();
                // Same prefab, a live instance and an unchanged asset id mean the model is kept.
                // Only one soft clean, which sweeps stray clones, runs per model.
                if (VisualData.VisualPrefab == prefab && VisualData.VisualObjectTransform != null && currentAssetName.Equals(VisualData.LastAssetName))
                {
                    //Just clean transform components of scale, position...
                    if (!WasFirstSoftClean)
                    {
                        WasFirstSoftClean = true;
                        CleanObjectToBuild(remove: false, leaveMaterials: false);
                    }

                    return;
                }

                WasFirstSoftClean = false;
                WasCollideWithOther = false;
                // Materials are kept when there was no model instance before, since then only the
                // placeholder and its shared materials exist.
                CleanObjectToBuild(leaveMaterials: VisualData.VisualPrefabInstanceName.Length <= 0);

                // ----------------------------
                // --- REMEMBER INSTANTIATE ---
                // ----------------------------
                try
                {
                    // Clean on new frame
                    if (LastInstantiateFrame != Time.frameCount)
                    {
                        LastInstantiateFrame = Time.frameCount;
                        LastInstantiateChangedTimestamp = GetCurrentTime();
                        LastInstantiateCount = 0;
                    }

                    WasAssetChanged = false;
                    LastInstantiateCount += 1;

                    // Clears the reference so a fresh copy of the prefab is always instantiated as
                    // a child of this block.
                    VisualData.VisualObjectTransform = null;
                    if (VisualData.VisualObjectTransform.SafeIsUnityNull())
                    {
                        VisualData.VisualObjectTransform = Instantiate(prefab, transform).transform;
                    }

                    // The alignment root is looked up as a direct child named "root", then "Root".
                    // It stays null if neither exists, and alignment then does nothing.
                    VisualData.VisualObjectRoot = VisualData.VisualObjectTransform.Find("root");
                    if (!VisualData.VisualObjectRoot)
                        VisualData.VisualObjectRoot = VisualData.VisualObjectTransform.Find("Root");

                    VisualData.VisualObjectModificator = 
                        VisualData.VisualObjectTransform.GetComponent<VisualObjectsModificatorComponent>();

                    var poolablePrefab = prefab.GetComponent<PCVisibleObjectPrefabProperties>();
                    bool isPrimitive = (!poolablePrefab.SafeIsUnityNull()
                        && poolablePrefab.IsPrimitive) 
                    ;
                    // Primitives are always tinted. Other prefabs are tinted only when editable,
                    // not flagged as textured, and without their own modificator.
                    bool shouldBecomeTransparent = isPrimitive ||
                        ((prefab.hideFlags & HideFlags.NotEditable) == 0
                        && (poolablePrefab.SafeIsUnityNull() || !poolablePrefab.IsTexturedPrefab)
                        && !prefab.GetComponent<VisualObjectsModificatorComponent>()
                    );

                    // Set properties
                    VisualData.VisualPrefab = prefab;
                    VisualData.IsPrimitive = isPrimitive;

                    // Set traits
                    VisualData.VisualObjectTransform.localPosition = VisualObjectPosition;

                    // Scale priority for real models: a saved non-unit scale first, then a scale
                    // driven by the modificator, then the prefab scale times the legacy rescaler.
                    // For example, a prefab scale of 1 with a rescaler of 2 gives 2.
                    if (!isPrimitive)
                    {
                        if(!VisualObjectScale.IsAlmostEqual(Vector3.one))
                        {
                            VisualData.VisualObjectTransform.localScale = VisualObjectScale;
                        }
                        else if(VisualData.VisualObjectModificator && VisualData.VisualObjectModificator.Scales.Any(s => 
                                s.TargetTransforms.Contains(VisualData.VisualObjectTransform)))
                        {
                            //Leave the current scale
                        }
                        else
                        {
                            float legacyRescalerMultipler = 1.0f;
                            if (PrefabUseLegacyWorldScale())
                                legacyRescalerMultipler = TerrainGridController.TerrainGridManager.LegacyWorldRescaler;

                            VisualData.VisualObjectTransform.localScale = prefab.transform.localScale * legacyRescalerMultipler;
                        }
                    }
                    else
                        VisualData.VisualObjectTransform.localScale = VisualObjectScale;

                    VisualData.VisualObjectTransform.localRotation = VisualObjectRotation;

                    VisualData.PrefabModificator = VisualData.VisualObjectTransform.GetComponentInChildren<PrefabModificatorComponent>();

                    // Insert Mesh Renderers
                    VisualData.VisualObjectRenderers.Clear();
                    // Only renderers below layer 15 are collected, including inactive ones. Later
                    // tinting, bounds fitting and layer changes see only these.
                    VisualData.VisualObjectRenderers.AddRange(VisualData.VisualObjectTransform.GetComponentsInChildren<MeshRenderer>(true).Where(
                        mr => mr.gameObject.layer < 15));

                    // Change Materials of Mesh Renderers (only with ShouldBecomeTransparent)
                    foreach (MeshRenderer mr in VisualData.VisualObjectRenderers)
                    {
                        if (!mr.SafeIsUnityNull())
                        {
                            if (shouldBecomeTransparent)
                            {
                                Material[] sourceMaterials = mr.sharedMaterials;
                                for (var i = 0; i < sourceMaterials.Length; i++)
                                {
                                    // Materials already named "(Clone)" are instances and are
                                    // skipped, so a rebuild does not clone a clone. The
                                    // BuildingManager cache is tried first, and only on a miss is
                                    // a new copy tinted on both base and unlit colours.
                                    if(sourceMaterials[i] && !sourceMaterials[i].name.EndsWith("(Clone)"))
                                    {
                                        var instanceMat = TerrainGridController.BuildingManager.TryGetOrCreateMaterialInstance(sourceMaterials[i], primitiveColor);
                                        if (instanceMat == null)
                                        {
                                            instanceMat = Instantiate(sourceMaterials[i]);
                                            Color col = primitiveColor;
                                            instanceMat.SetColor(ShaderPropertyIDs.BaseColor, col);
                                            instanceMat.SetColor(ShaderPropertyIDs.UnlitColor, col);

                                            instanceMat.hideFlags = DefaultHideFlag;
                                        }

                                        sourceMaterials[i] = instanceMat;

                                    }
                                }
                                // sharedMaterials returns a copy of the array, so the edited array
                                // has to be assigned back for the change to take effect.
                                mr.sharedMaterials = sourceMaterials;
                            }
                        }
                    }

                    // Child prefabs must be collected before the cached child poses can be matched
                    // by name and applied.
                    FindChildVisualObjectPrefabs();
                    ApplyChildTransformations();

                    // Fix collider
                    if (VisualData.VisualObjectCollider == null || !VisualData.VisualObjectCollider.enabled)
                    {
                        VisualData.DefaultVisualObjectColliderCenter = Vector3.zero;
                        TryFixColliderTransform(width, length);
                    }

                    // Set scale
                    if (isPrimitive)
                    {
                        // Primitives are sized to the footprint. Building and ruin primitives get
                        // a height of half the smaller side, using integer division. A 4x2
                        // footprint gives (3.9, 1, 1.9), and a 1x1 gives (0.9, 0.5, 0.9).
                        float Height = 1f;
                        if (prefab.name.Contains("Building") || prefab.name.Contains("Ruins"))
                        {
                            Height = Mathf.Min(width, length) / 2;
                            VisualData.VisualObjectTransform.localScale = new Vector3(Mathf.Max(width - 0.1f, 0.9f), Mathf.Max(Height, 0.5f), Mathf.Max(length - 0.1f, 0.9f));
                        }
                        else
                        {
                            VisualData.VisualObjectTransform.localScale = new Vector3(width, Height, length);
                        }
                    }

                    // Set DefaultBockPlaceholder to not Active
                    if (DefaultBockPlaceholderRenderer &&
                        DefaultBockPlaceholderRenderer.transform != this &&
                        DefaultBockPlaceholderRenderer.transform.parent == transform &&
                        !VisualData.VisualObjectRenderers.Contains(DefaultBockPlaceholderRenderer))
                        DefaultBockPlaceholderRenderer.gameObject.SetActive(false);

                    // Other
                    if (!VisualData.VisualPrefabInstanceName.Equals(VisualData.VisualObjectTransform.name))
                    {
                        VisualData.VisualPrefabInstanceName = VisualData.VisualObjectTransform.name;
                        // Recorded after the build, so the clone sweep later knows which child
                        // name to look for.
                        VisualPrefabInstanceIsClone = VisualData.VisualPrefabInstanceName.Length > 0 && VisualData.VisualPrefabInstanceName.Contains("(Clone)");
                    }

                    TryApplyRootTransformForAlign();
                    UpdateHideFlagsOnTransforms(false, DefaultHideFlag);
                    VisualData.LastAssetName = currentAssetName;
                    OnModelCreated();
                }
                catch (Exception e)
                {
                    // A failed build is logged and fully removed, including cloned materials. The
                    // random rotation below still runs.
                    Debug.LogError(e);
                    CleanObjectToBuild(leaveMaterials: false);
                }
                // RANDOM ROTATION
                if (RandomRotation && CanChangeRotation())
                {
                    // Same position-seeded draw as TryUpdateRandomRotationIndex. It uses
                    // SetRotationIndex, so the applied rotation refreshes only through the later
                    // UpdateRotation call.
                    PCTerrainGridManager.SetRandomSeedForStructureRotation(SnappedPosition);
                    SetRotationIndex(Random.Range(0, 4));
                }
            }
            else
            {
                // Without a prefab, any model is removed and the placeholder is shown, but only
                // when the placeholder is a direct child. The soft-clean flag resets so the next
                // model gets its clean.
                if (!DefaultBockPlaceholderRenderer.SafeIsUnityNull() &&
                    DefaultBockPlaceholderRenderer.transform != this && 
                    DefaultBockPlaceholderRenderer.transform.parent == transform)
                {
                    CleanObjectToBuild(leaveMaterials: false);

                    DefaultBockPlaceholderRenderer.gameObject.SetActive(true);
                    WasFirstSoftClean = false;
                }
            }
        }

        /// <summary>
        /// Primitives get a fixed collider. Other models get a collider fitted to the combined
        /// bounds of their active renderers, and the block's BoxCollider spans the footprint in
        /// world units at the model's height.
        /// </summary>
        private void TryFixColliderTransform(float width, float length)
        {
            bool hasCollider = !VisualData.VisualObjectCollider.SafeIsUnityNull();

            if (!VisualData.VisualObjectTransform.SafeIsUnityNull())
            {
                if (VisualData.IsPrimitive && hasCollider)
                {
                    VisualData.VisualObjectCollider.center = Vector3.zero;
                    VisualData.VisualObjectCollider.size = new Vector3(2, 1, 2);
                }
                else 
                {
                    // The bounds start as a zero-size box at the model's origin, so the result
                    // always contains that point even with no active renderers.
                    Bounds fitBounds = new Bounds(VisualData.VisualObjectTransform.position, Vector3.zero);

                    if (!VisualData.VisualObjectRenderers.IsNullOrEmpty())
                        foreach (MeshRenderer mr in VisualData.VisualObjectRenderers)
                        {
                            if (mr && mr.gameObject.activeInHierarchy)
                            {
                                fitBounds.Encapsulate(mr.bounds);
                            }
                        }

                    if (hasCollider)
                    {
                        Vector3 parentScale = transform.localScale;
                        Vector3 colliderTargetCenter = VisualData.DefaultVisualObjectColliderCenter;
                        colliderTargetCenter.y = fitBounds.center.y - VisualData.VisualObjectTransform.position.y;
                        // Despite the variable name, this holds the inverse of the model's own
                        // scale. Sizes are computed in world units and divided by it to get the
                        // collider's local space. With a model scale of 2, a 4-unit width becomes
                        // a local size of 2.
                        Vector3 invParentScale = VisualData.VisualObjectTransform.localScale;
                        invParentScale = new Vector3(1/invParentScale.x, 1/invParentScale.y, 1/invParentScale.z);
                        colliderTargetCenter.Scale(invParentScale);

                        // Footprint in tiles times UnitsPerTile, divided by the block's scale.
                        // With width 2, UnitsPerTile 1 and unit scale, x is 2. The 0.5 height is
                        // replaced by the bounds height just below.
                        Vector3 colliderTargetSize = new Vector3(width / parentScale.x, 0.5f, length / parentScale.z) * 
                            TerrainGridController.UnitsPerTile;
                        float totalHeight = fitBounds.size.y / parentScale.y;
                        float colliderOffsetY = 0.5f * (totalHeight - fitBounds.size.y);
                        colliderTargetCenter.y += colliderOffsetY;
                        colliderTargetSize.y = totalHeight;
                        colliderTargetSize.Scale(invParentScale);

                        VisualData.VisualObjectCollider.center = colliderTargetCenter;
                        VisualData.VisualObjectCollider.size = colliderTargetSize;
                    }

                    if (!BlockBoxCollider)
                    {
                        BlockBoxCollider = gameObject.GetOrAddComponent<BoxCollider>();
                    }

                    // Centred vertically on the renderer bounds relative to the block's pivot. In
                    // X and Z it spans the whole footprint regardless of the mesh shape.
                    BlockBoxCollider.center = new Vector3(0, fitBounds.center.y - transform.position.y, 0);
                    BlockBoxCollider.size = new Vector3(width * TerrainGridController.UnitsPerTile, fitBounds.size.y, length * TerrainGridController.UnitsPerTile);
                }
            }
        }

        /// <summary>
        /// Moves the model's renderers to the type layer when active, or to layer 0 when not. In
        /// play mode it also adds mesh colliders, a rigidbody and an LOD group to the model where
        /// they are missing.
        /// </summary>
        public void RefreshLayer(bool active)
        {
            // Switch Parent Layer
            if (VisualData == null)
                return;
            foreach (MeshRenderer mr in VisualData.VisualObjectRenderers)
            {
                if (!mr.SafeIsUnityNull())
                {
                    TrySetObjectLayer(mr.gameObject, mr, active ? TypeToLayer(GetType()) : 0);
                }
            }

            if (Application.isPlaying)
            {
                if (VisualData.VisualObjectTransform)
                {
                    // Refresh VisualObject components
                    foreach (MeshRenderer mr in VisualData.VisualObjectRenderers)
                    {
                        PCTerrainGridSelectionManager.TryCreateMeshColliderForRenderer(mr);
                    }
                    PCTerrainGridSelectionManager.TryCreateRigidBodyForObject(VisualData.VisualObjectTransform.gameObject);
                    LODGroupRuntimeController.AddLODGroupIfNotExist(VisualData.VisualObjectTransform.gameObject);
                }
            }
        }

        /// <summary>
        /// Snaps a candidate position to the grid for an archetype whose size is optionally grown
        /// by scaleBonus and axis-swapped. Y comes from the terrain. Road providers return their
        /// own position unchanged.
        /// </summary>
        public Vector3 CountVisibleObjectBoxPosition(Vector3 boxPosition, IVisibleArchetype objectArchetype, bool shouldSwapSlotSize
            , int scaleBonus = 0, int rotationIndex = 0)
        {
            if(RoadPathSegmentAsProvider)
            {
                return transform.position;
            }

            var result = boxPosition;
            float UnitsPerTile = TerrainGridController.UnitsPerTile;

            Vector2Int slots = Vector2Int.zero;

            if (objectArchetype != null)
            {
                slots = objectArchetype.GetSize() + Vector2Int.one * scaleBonus;
            }

            if(shouldSwapSlotSize)
            {
                int t = slots.y;
                slots.y = slots.x;
                slots.x = t;
            }

            Vector3 targetDisplacement = result;
            if (slots.x % 2 == 0)
                targetDisplacement.x += 0.5f * UnitsPerTile;
            if (slots.y % 2 == 0)
                targetDisplacement.z += 0.5f * UnitsPerTile;

            Vector2 slotsDisplacement = Vector2.zero;
            if (slots.x % 2 != 0)
                slotsDisplacement.x = 0.5f;
            if (slots.y % 2 != 0)
                slotsDisplacement.y = 0.5f;

            // Update normalize the displacement positions to the new building, based on his size
            result.x = Mathf.Round(result.x / UnitsPerTile + slotsDisplacement.x) * UnitsPerTile + UnitsPerTile * -slotsDisplacement.x;
            result.z = Mathf.Round(result.z / UnitsPerTile + slotsDisplacement.y) * UnitsPerTile + UnitsPerTile * -slotsDisplacement.y;

            result.y = TerrainGridController.GetNewTerrainHeightForNewObject(objectArchetype, result, shouldSwapSlotSize, null,
                scaleBonus, rotationIndex);

            return result;
        }

        /// <summary>
        /// Collects every prefab-properties component under the model, including inactive ones and
        /// excluding the model root. This list is what child pose caching and change detection work
        /// from.
        /// </summary>
        private void FindChildVisualObjectPrefabs()
        {
            if (VisualData.VisualObjectTransform.SafeIsUnityNull())
                return;

            VisualData.ChildVisualObjectPrefabs.Clear();
            VisualData.ChildVisualObjectPrefabs.AddRange(
                VisualData.VisualObjectTransform.GetComponentsInChildren<PCVisibleObjectPrefabProperties>(true)
                .Where(obj => obj.transform != VisualData.VisualObjectTransform)
                );
        }

        /// <summary>
        /// Returns true if any child reports a transform change, or if any cached pose differs from
        /// its child. Cache entries with no matching child are ignored here, unlike in
        /// ApplyChildTransformations.
        /// </summary>
        private bool ChildTransformsHasChanges()
        {
            // First level nested childs
            if(VisualData.ChildVisualObjectPrefabs.Any(c => !c.SafeIsUnityNull() && 
                c.transform.hasChanged))
                      return true;

            foreach (var kv in ChildNameToTransformation)
            {
                string childName = kv.Key;
                ChildTransformationData childTransformation = kv.Value;
                
                var child = VisualData.ChildVisualObjectPrefabs.Find(objectPrefab => objectPrefab.name.Equals(childName));
                if (!child)
                {
                    continue;
                }
                var childTransform = child.transform;

                bool isEqual = childTransformation.VisualObjectPosition.IsAlmostEqual(childTransform.localPosition) 
                            && childTransformation.VisualObjectScale.IsAlmostEqual(childTransform.localScale)
                            && childTransformation.VisualObjectRotation.eulerAngles.IsAlmostEqual(childTransform.localRotation.eulerAngles);

                if (!isEqual)
                    return true;
            }

            return false;
        }

        private void SaveChildTransformationsCache()
        {
        }

        /// <summary>
        /// Applies the cached local poses to the child prefabs they name. Entries with no matching
        /// child are logged and removed after the loop, because removing them during enumeration
        /// would throw.
        /// </summary>
        private void ApplyChildTransformations()
        {
            if (ChildNameToTransformation == null)
                return;

            if(!RememberChildTransformations)
            {
                ClearChildTransformationsCache();
                return;
            }
            List<string> tempListsNamesToRemove = new List<string>();

            foreach (var kv in ChildNameToTransformation)
            {
                string childName = kv.Key;
                ChildTransformationData childTransformation = kv.Value;

                var child = VisualData.ChildVisualObjectPrefabs.Find(objectPrefab => objectPrefab.name.Equals(childName));
                if (!child)
                {
                    tempListsNamesToRemove.Add(childName);
                    Debug.LogError(this + " - Transformation Cache can't find child with name \"" + childName + "\".");
                    continue;
                }

                var childTransform = child.transform;
                childTransform.localPosition = childTransformation.VisualObjectPosition;
                childTransform.localScale = childTransformation.VisualObjectScale;
                childTransform.localRotation = childTransformation.VisualObjectRotation;
            }
            foreach(string childNameToRemove in tempListsNamesToRemove)
            {
                ChildNameToTransformation.Remove(childNameToRemove);
            }
        }

        /// <summary>
        /// Recreates the dictionary when serialization left it null, so later code can rely on it
        /// existing.
        /// </summary>
        private void ClearChildTransformationsCache()
        {
            if (ChildNameToTransformation == null)
            {
                ChildNameToTransformation = new SerializableDictionary<string, ChildTransformationData>();
            }
            else
            {
                ChildNameToTransformation.Clear();
            }
        }

        #endregion
        #region Heplers

        /// <summary>
        /// Changes the layer only if it differs, the renderer is not transparent according to the
        /// selection manager, and the object is currently below layer 15. Higher layers are left as
        /// they are.
        /// </summary>
        public static void TrySetObjectLayer(GameObject obj, MeshRenderer meshRenderer, int newLayer)
        {
            int startLayer = obj.layer;
            if (startLayer == newLayer)
            {
                return;
            }
            if (!meshRenderer || !PCTerrainGridSelectionManager.IsTransparentMeshRenderer(meshRenderer))
            {
                if (startLayer < 15)
                {
                    obj.layer = newLayer;
                }
            }
        }
        /// <summary>
        /// Compares the exact runtime type, so a subclass of one of these block types falls through
        /// to 0.
        /// </summary>
        public static int TypeToLayer(Type type)
        {
            if (type.Equals(typeof(BuildingBlockComponent))) return 10;
            if (type.Equals(typeof(ResourcesBlockComponent))) return 11;
            if (type.Equals(typeof(RoadBlockComponent))) return 12;
            return 0;
        }

        #endregion
    }
}
