/*
 * Builds and owns one global tile grid for a terrain made of several terrain sections. In Awake it
 * gathers the active sections in the scene, sorts them and adds each one. Adding a section widens
 * the inclusive tile-index bounds, grows a two-dimensional section table and widens the camera
 * limits. Awake then fills the flat GlobalTiles array, which nearly every tile query reads through
 * an offset by the minimum index, so those queries only give meaningful results after Awake.
 * Placement goes through CheckAreaForObject: it gathers the footprint tiles into the shared
 * TEMP_Tiles list, tests each tile, raises OnUpdateInteractionTextureEvent for previews, and the
 * SetAreaFor… methods reuse it to write content into tiles. Heights come from downward physics
 * raycasts, PrepareTerrainForNewObject flattens the heightmap under a new object and returns an
 * undo delegate, and the Request… methods only raise events for other systems.
 */
using JetBrains.Annotations;
using PC.Buildings;
using PC.Logistics;
using PC.TechTree;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using IXRANEX;
using Zenject;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace PC.TerrainGrid
{
    /// <summary>
    /// Central MonoBehaviour for the tile grid. Awake makes the most recently awakened controller
    /// the static Instance, and OnDestroy clears Instance only while it still refers to this
    /// object, so a second controller's teardown does not erase the first.
    /// </summary>
    [Serializable]
    public class PCTerrainGridController : SerializedMonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy and at subsystem registration.
        /// RuntimeOrInEditorInstance just returns it, so it is null until a controller has run
        /// Awake.
        /// </summary>
        public static PCTerrainGridController Instance = null;
        //-----------------------------
        #region Static fields

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticFieldsOnGameStart()
        {
            // SubsystemRegistration runs before the first scene loads, so a play session started
            // without a domain reload does not inherit the previous session's controller or cached
            // raycast list through these statics.
            Instance = null;
            InputRaycastResultCache = null;
        }
        #endregion
        //-----------------------------
        #region Getters
        public static PCTerrainGridController RuntimeOrInEditorInstance => Instance;
        #endregion
        //-----------------------------
        #region Serialized/Public fields
        
        [SerializeField] public PCWorldObjectController    WorldObjectController = null;
        /// <summary>
        /// Optional. Awake calls Initialize on the fog-of-war controller only when one is assigned,
        /// so a scene without it still builds its grid.
        /// </summary>
        [SerializeField] public PCTerrainGridFogOfWarController TerrainGridFogOfWarController = null;
        /// <summary>
        /// Optional in the same way as the fog-of-war controller; Awake skips its Initialize when
        /// it is unassigned.
        /// </summary>
        [SerializeField] public PCTerrainGridRoadsDrawerController TerrainGridRoadsDrawerController = null;
        [SerializeField] public PCTerrainRegionAvailabilityController TerrainRegionAvailabilityController = null;
        /// <summary>
        /// The [Inject] members are filled by the Zenject container, or kept from serialization.
        /// Awake already reads TerrainGridManager and GameManager, so those must be set before
        /// Awake runs or it throws on the first access.
        /// </summary>
        [SerializeField, Inject]  public PCBuildingManager       BuildingManager        = null;
        [SerializeField, Inject] public PCLogisticManager LogisticManager = null;
        [SerializeField, Inject] public PCTechTreeManager TechTreeManager = null;
        /// <summary>
        /// Read only by GetNewTerrainHeightForNewObject, which compares a tile's definition asset
        /// with the building-wall definition held in this manager's state.
        /// </summary>
        [SerializeField, Inject] public PCTilesDefinitionsManager TilesDefinitionsManager { get; private set; } = null;
        /// <summary>
        /// Source of almost every constant used here: terrain size, units per tile, raycast height,
        /// distance and masks, height and angle thresholds, foundation depth and preview colors.
        /// </summary>
        [SerializeField, Inject]  public PCTerrainGridManager    TerrainGridManager     = null;
        /// <summary>
        /// Its shallow and deep water levels clamp snapped heights, height-step tests and bridge
        /// heights in the placement and height code below.
        /// </summary>
        [SerializeField, Inject]  public IWaterManager           WaterManager           = null;
        /// <summary>
        /// Awake subscribes OnGameLoaded to its EventGameLoaded, and CheckAreaForObject asks
        /// IsGameStarted to decide whether pre-game placements are forced through.
        /// </summary>
        [SerializeField, Inject]  public IGameManager            GameManager            = null;
        [SerializeField, Inject]  public ISceneInitializator     SceneInitializator     = null;
        /// <summary>
        /// Provides cluster lookups (GetClusterWithTileInRange, IsWallBetweenTiles,
        /// IfNeededTryFixClosestClusterAndRegion) for the district-wall checks in
        /// CheckAreaForObject and the cluster-connection tests.
        /// </summary>
        [SerializeField, Inject]  public PCClusterManager        ClusterManager         = null;
        [HideInInspector, Inject]  public VMSerializableScriptableObject.VMGenericFactory GenericFactory = null;
        [HideInInspector, Inject]  public GenericMonoFactory              GenericMonoFactory       = null;
        
        /// <summary>
        /// Number of columns in TerrainSectionsArray, recomputed after each AddTerrainSection. It
        /// sets the interaction texture width and bounds the column index in the section lookups.
        /// </summary>
        [HideInInspector]  public int                    TerrainSectionsCountX        = 0;
        /// <summary>
        /// Taken from the length of column 0 of TerrainSectionsArray only, and used as the row
        /// bound for every column in the section lookups.
        /// </summary>
        [HideInInspector]  public int                    TerrainSectionsCountY        = 0;
        
        /// <summary>
        /// One section's worth of pixels, (TerrainSize / UnitsPerTile) squared, each filled with
        /// transparent black in Awake. With TerrainSize 1024 and UnitsPerTile 4 that is 256 × 256 =
        /// 65536 entries.
        /// </summary>
        [HideInInspector]  public Color[]                ClearInteractionTextureArray = null;
        /// <summary>
        /// Created in Awake with one float RGBA pixel per tile across the whole section grid, and
        /// released with DestroyImmediate in OnDestroy.
        /// </summary>
        public Texture2D               InteractionTexture           = null;

        [Inject] public PCDefaults Defaults { get; }

        public int CreatedTilesCount = -1;

        #endregion
        //-----------------------------
        #region Private/Serialized fields
        
        [Header("World Elements")]
        private PCTerrainGridSectionController MainTerrainSection = null;
        /// <summary>
        /// Resolved lazily by Get_Main_RTS_Camera; AddTerrainSection reads it to widen the camera's
        /// movement limits.
        /// </summary>
        private PC.WorldView.RTS_Camera _Main_RTS_Camera = null;

        
        
        /// <summary>
        /// Equals MaxTileIndexX + 1 - MinTileIndexX after the last AddTerrainSection, and is the
        /// first dimension of GlobalTiles. Example: bounds -256..255 give 512 columns.
        /// </summary>
        private int                  GlobalTilesCountX     = 0;
        private int                  GlobalTilesCountY     = 0;
        /// <summary>
        /// Smallest global tile index on X. Awake resets it to 0 and AddTerrainSection only lowers
        /// it, so the range always contains tile 0. A section at x = -1024 with 4 units per tile
        /// sets it to -256.
        /// </summary>
        private int                  MinTileIndexX         = 0;
        private int                  MinTileIndexY         = 0;
        /// <summary>
        /// Largest global tile index, inclusive. A section at x = 0 with TerrainSize 1024 and 4
        /// units per tile raises it to 1024 / 4 - 1 = 255.
        /// </summary>
        private int                  MaxTileIndexX         = 0;
        private int                  MaxTileIndexY         = 0;

        /// <summary>
        /// One checker instance shared by every CheckAreaForObject call that checks region
        /// availability. It is re-Setup at the start of each such call, so one area check must
        /// finish before the next one starts.
        /// </summary>
        private PCTerrainGridTile.ConstructionRequestsReceiversChecker _ConstructionRequestsReceiversCheckerForAreaChecking = new PCTerrainGridTile.ConstructionRequestsReceiversChecker();
        
        #endregion
        //-----------------------------
        #region Collections
        
        [Header("Lists")] public List<PCTerrainGridSectionController>                    TerrainSections      = new List<PCTerrainGridSectionController>();
        /// <summary>
        /// Outer list is X columns and inner lists are Y rows, both counted from the lowest
        /// section. Cells hold null where no section exists, and entries shift when
        /// AddTerrainSection inserts columns or rows in front.
        /// </summary>
        public List<List<PCTerrainGridSectionController>>          TerrainSectionsArray = new List<List<PCTerrainGridSectionController>>();
        /// <summary>
        /// Shared result buffer of CheckAreaForObject, which hands this same list out through its
        /// out parameter. The next call clears it, so callers that keep tiles must copy them, as
        /// GetTileListForNewObject does.
        /// </summary>
        private List<PCTerrainGridTile>         TEMP_Tiles           = new List<PCTerrainGridTile>();
        /// <summary>
        /// Reused by GetTilesByOffsets on every call. The method returns a ToList copy, so the
        /// caller's result is not changed when the cache is cleared later.
        /// </summary>
        private List<PCTerrainGridTile>         GetTilesByOffsets_Cache = new List<PCTerrainGridTile>();
        /// <summary>
        /// Indexed as [tileX - MinTileIndexX, tileY - MinTileIndexY]. It is filled once in Awake
        /// and can hold null where no section covers a tile.
        /// </summary>
        [HideInInspector] private PCTerrainGridTile[,] GlobalTiles = null;
        /// <summary>
        /// Falls back to a PCPathFinding on the same GameObject in Awake and is disposed in
        /// OnDestroy.
        /// </summary>
        [SerializeField] public PCPathFinding PathFinding = null;
        /// <summary>
        /// Holds the very list passed to OnInputRaycastResult, not a copy, so later changes the
        /// caller makes to that list show here.
        /// </summary>
        public static List<RaycastResult> InputRaycastResultCache = null;
        #endregion
        //---------------------------
        #region Delegates
        
        public event Action<PCTerrainGridTile, bool, bool, bool> OnUpdateInteractionTextureEvent = null;
        
        #endregion
        //---------------------------
        #region Events

        public event Action<IPCMovableBuilding> EventBuildingMoveRequested;
        /// <summary>
        /// The Event… members are raised only by the matching Request… methods near the end of this
        /// class; the controller forwards these requests and does not handle them itself.
        /// </summary>
        public event Action<PCStructureInstance, GameObject, bool> EventStructureAddEffectRequested = null;
        public event Action<PCStructureInstance, GameObject> EventStructureRemoveEffectRequested = null;
        public event Action<PCStructureInstance, bool, bool, bool> EventStructureFocusRequested = null;
        public event Action EventDeselectCurrentRequested = null;
        public event Action<Transform, bool> EventTransformFocusRequested = null;
        public event Action<PCMovingBuildingInstance> EventMovingBuildingInstanceFocusRequested = null;
        public event Action<PCCluster, bool> EventSelectedClusterFocusRequested = null;
        public event Action<PC.Citizens.PCCitizen> EventCitizenFocusRequested = null;
        public event Action<PCLogisticExplorationPoint> EventExplorationPointFocusRequested = null;
        public event Action<PCLogisticExplorationPoint> EventExplorationFlareRequested = null;
        public event Action<PCStructureInstance, bool> EventSpecialVisibilityActivate;
        #endregion
        //-----------------------------
        #region Properties

        public int TerrainSize => TerrainGridManager.TerrainSize;

        public float MaxTerrainHeight => TerrainGridManager.MaxTerrainHeight;

        /// <summary>
        /// Returns the field's starting 1/500 until Awake replaces it with 1 / MaxTerrainHeight.
        /// Example: a MaxTerrainHeight of 250 gives 0.004, the factor that turns a world height
        /// into a 0..1 heightmap value.
        /// </summary>
        [HideInInspector]
        public float TerrainHeightForDeltaMultiplier => _TerrainHeightForDeltaMultiplier;
        
        /// <summary>
        /// World units along one tile edge. Every conversion between world positions and tile
        /// indices below divides or multiplies by it.
        /// </summary>
        public int UnitsPerTile => TerrainGridManager.UnitsPerTile;

        /// <summary>
        /// Uses SafeIsUnityNull, so a manager whose Unity object was destroyed counts as missing,
        /// not only a null reference.
        /// </summary>
        public bool IsAvailableForEditMode => !TerrainGridManager.SafeIsUnityNull() && !BuildingManager.SafeIsUnityNull();

        public PCTerrainGridSectionController GetMainTerrainSection {
            get {
                // Unity's overloaded bool conversion treats a destroyed section as false, so the
                // cached reference is searched again after the main section is destroyed.
                if (!MainTerrainSection)
                {
                    // Searches all active sections for one at the world origin and caches it; the
                    // result stays null when no section sits there.
                    MainTerrainSection = FindObjectsOfType<PCTerrainGridSectionController>().FirstOrDefault(t => IsMainTerrainSection(t));
                }
                return MainTerrainSection;
            }
        }

        private static bool IsMainTerrainSection(PCTerrainGridSectionController t)
        {
            // A section counts as main when its position passes the IsZero extension on Vector3.
            return t.transform.position.IsZero();
        }

        public PC.WorldView.RTS_Camera Get_Main_RTS_Camera {
            get {
                // `is null` tests only the C# reference and skips Unity's destroyed-object check,
                // so once a camera is cached it is returned even if its GameObject is later
                // destroyed.
                if (_Main_RTS_Camera is null)
                {
                    _Main_RTS_Camera = PC.WorldView.RTS_Camera.Instance;
                    if (_Main_RTS_Camera is null)
                    {
                        // Used only when the camera's static Instance is not set yet, for example
                        // when this runs before the camera's own initialization.
                        _Main_RTS_Camera = GameObject.FindObjectOfType<PC.WorldView.RTS_Camera>();
                    }
                }
                return _Main_RTS_Camera;
            }
        }

        public int  GetGlobalTilesCountX { get { return GlobalTilesCountX; } }
        public int  GetGlobalTilesCountY { get { return GlobalTilesCountY; } }
        /// <summary>
        /// Min and Max are inclusive bounds of the global tile indices; a valid index satisfies Min
        /// &lt;= index &lt;= Max.
        /// </summary>
        public int        GetMinTileIndexX   { get { return MinTileIndexX; } }
        public int        GetMinTileIndexY   { get { return MinTileIndexY; } }
        public int        GetMaxTileIndexX   { get { return MaxTileIndexX; } }
        public int        GetMaxTileIndexY   { get { return MaxTileIndexY; } }
        #endregion
        //-----------------------------
        #region MonoBehaviour

        private float _TerrainHeightForDeltaMultiplier = 1f / 500f;
        /// <summary>
        /// Built in Awake around this controller and disposed in OnDestroy; all tiles-in-range
        /// queries are delegated to it.
        /// </summary>
        private PCTerrainGridTilesInRangeChecker _TilesInRangeChecker;

        /// <summary>
        /// Builds all grid state in a fixed order. It publishes Instance, collects and sorts
        /// sections, adds each one to grow the bounds and section table, then creates the
        /// interaction texture and GlobalTiles. Roads are rebuilt before tile types are
        /// recalculated, and path finding, fog of war and the roads drawer are initialized last,
        /// once the grid is complete.
        /// </summary>
        public void Awake()
        {
            Debug.Log("PCTerrainGridController Awake()");
            // Set before any section is initialized, so code called from this Awake already finds
            // this controller through Instance.
            Instance = this;
            // Gives 1 / MaxTerrainHeight, e.g. 500 → 0.002. A MaxTerrainHeight of 0 makes this
            // float division yield infinity.
            _TerrainHeightForDeltaMultiplier = 1f / MaxTerrainHeight;
            _TilesInRangeChecker = new PCTerrainGridTilesInRangeChecker(this);
            // Starts with one empty column so that AddTerrainSection can index column 0 when the
            // first section arrives without first growing the list.
            TerrainSectionsArray = new List<List<PCTerrainGridSectionController>>();
            TerrainSectionsArray.Add(new List<PCTerrainGridSectionController>());
            TerrainSections.Clear();
            // FindObjectsOfType without arguments returns only active sections, so an inactive
            // section never becomes part of the grid.
            TerrainSections.AddRange(FindObjectsOfType<PCTerrainGridSectionController>());
            TerrainSections.Sort(CompareGridSectionForSorting);
            // Clears the manager's terrain data buffer before sections initialize; OnDestroy and
            // OnApplicationQuit clear it again.
            TerrainGridManager.CleanupTerrainDataBuffer();
            // Runs before sections are added, so the physics scene is refreshed before any
            // raycast-based height query made during setup.
            ResetAllColliders();

            // Bounds restart at 0 on each Awake, so they always contain tile 0. Tiles in that
            // range that no section covers become null entries in GlobalTiles.
            MinTileIndexX = 0;
            MinTileIndexY = 0;
            MaxTileIndexX = 0;
            MaxTileIndexY = 0;

            // Tiles along one section edge, using integer division. Example: TerrainSize 1024 and
            // UnitsPerTile 4 give 256.
            int terrainMapResolution = TerrainGridManager.TerrainSize / TerrainGridManager.UnitsPerTile;
            Color interactionTextureResetColor = new Color(0,0,0,0);
                
                
            // Sized for one section only; it is not multiplied by the number of sections.
            ClearInteractionTextureArray = new Color[terrainMapResolution * terrainMapResolution];
            ClearInteractionTextureArray.Fill(interactionTextureResetColor);

            foreach (PCTerrainGridSectionController section in TerrainSections)
            {
                // Passes false so tile types are not computed per section here; they are
                // recalculated for all sections after GlobalTiles and the roads exist.
                AddTerrainSection(section, false);
            }

            
            // Texture width follows TerrainSectionsCountX and height follows TerrainSectionsCountY,
            // so the texture covers the whole section grid.
            InteractionTexture = new Texture2D(TerrainSectionsCountX * terrainMapResolution, TerrainSectionsCountY * terrainMapResolution, TextureFormat.RGBAFloat, false);
            InteractionTexture.name = "GlobalInteractionTex";
            // Point filtering keeps each tile's pixel a hard-edged cell with no blending into its
            // neighbors.
            InteractionTexture.filterMode = FilterMode.Point;

            // Allocated only after every section was added, because the counts are final only
            // then.
            GlobalTiles = new PCTerrainGridTile[GlobalTilesCountX, GlobalTilesCountY];

            for (int xIndex = 0; xIndex < GlobalTilesCountX; xIndex++)
            {
                for (int yIndex = 0; yIndex < GlobalTilesCountY; yIndex++)
                {
                    // Array index 0 maps to the minimum global index. With MinTileIndexX -256,
                    // xIndex 0 asks the sections for tile -256.
                    var tile = GetTileFromSection(xIndex + GetMinTileIndexX, yIndex + GetMinTileIndexY);
                    GlobalTiles[xIndex, yIndex] = tile;
                }
            }
            
            foreach (PCTerrainGridSectionController section in TerrainSections)
            {
                section.UpdateFixedIndex();
            }

            // Pushes pending transform changes into the physics scene before roads are rebuilt and
            // tile types are recalculated.
            Physics.SyncTransforms();
            
            PC.WorldView.RoadPathComponent.ForceRebuildAllRoads();
            PC.WorldView.RoadPathComponent.InitializeAllRoads();

            foreach (PCTerrainGridSectionController section in TerrainSections)
            {
                // Done after the roads are rebuilt, because AddTerrainSection skipped this step
                // during setup.
                section.RecalculateTileTypes();
            }
            
            // Keeps an assigned PathFinding, otherwise takes the component on this GameObject.
            // Initialize receives this controller once GlobalTiles is filled.
            PathFinding = PathFinding ? PathFinding : GetComponent<PCPathFinding>();
            PathFinding.Initialize(this);

            if (TerrainGridFogOfWarController)
            {
                TerrainGridFogOfWarController.Initialize();
            }
            
            if(TerrainGridRoadsDrawerController)
            {
                TerrainGridRoadsDrawerController.Initialize();
            }
            
            // OnGameLoaded removes itself when it runs, so it reacts to one game-loaded event;
            // OnDestroy also unsubscribes in case it never fired.
            GameManager.EventGameLoaded += OnGameLoaded;
        }

        /// <summary>
        /// Sorts in descending order of z plus a tiny x weight, so the highest z comes first and
        /// equal z is ordered by larger x first. Example: (x 0, z 512) before (512, 0) before (0,
        /// 0). The 0.00001 factor keeps x from outweighing a z difference unless x is about 100000
        /// times larger.
        /// </summary>
        private static int CompareGridSectionForSorting(PCTerrainGridSectionController a, PCTerrainGridSectionController b)
        {
            return (b.transform.position.z + b.transform.position.x * 0.00001f).CompareTo(a.transform.position.z + a.transform.position.x * 0.00001f);
        }

        void ResetAllColliders()
        {

            // Passing true includes colliders on inactive objects in the search.
            var allColliders = FindObjectsOfType<Collider>(true);
            foreach (var col in allColliders)
            {
                // Disabled colliders are left untouched. Enabled ones are switched off and on,
                // which makes the physics engine re-register them.
                if (col.enabled)
                {
                    col.enabled = false;
                    col.enabled = true;
                }
            }
            // Applies transform changes to physics right after the toggling, so later raycasts in
            // Awake see current collider positions.
            Physics.SyncTransforms();
        }

        [PublicAPI]
        public void OnInputRaycastResult(List<RaycastResult> results)
        {
            // Only stores the reference; later readers of InputRaycastResultCache see whatever the
            // caller puts into that list afterwards.
            InputRaycastResultCache = results;
        }

        /// <summary>
        /// Tears down what Awake built: unsubscribes, disposes path finding and the range checker,
        /// destroys the texture and drops tile buffers. After this, query and placement methods
        /// that use those buffers can no longer run.
        /// </summary>
        private void OnDestroy()
        {
            if (GameManager != null)
            {
                GameManager.EventGameLoaded -= OnGameLoaded;
            }
            PathFinding.Dispose();
            PathFinding = null;
            TerrainRegionAvailabilityController = null;
            // Clears Instance only while it still points here, so destroying an older controller
            // does not erase a newer one.
            if (Instance == this)
            {
                Instance = null;
            }
            
            if (InteractionTexture)
            {
                // DestroyImmediate releases the texture right away instead of at the end of the
                // frame.
                DestroyImmediate(InteractionTexture);
                InteractionTexture = null;
            }
            // The tile array and shared lists are dropped here, so any call after destruction that
            // reads them throws.
            GlobalTiles = null;
            TEMP_Tiles = null;
            GetTilesByOffsets_Cache = null;
            // Clears the same shared buffers as OnApplicationQuit.
            TerrainGridManager.CleanupTerrainDataBuffer();
            BuildingManager.CleanupSharedMaterialsCache();
            _TilesInRangeChecker.Dispose();
            _TilesInRangeChecker = null;
        }

        /// <summary>
        /// Runs once after a save is loaded. It prunes the saved revealed-tile map to the current
        /// bounds, then reapplies saved visibility to each listed tile.
        /// </summary>
        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;

            // This is the live dictionary inside the manager's state, so the removals below change
            // the saved state itself.
            Dictionary<int, HashSet<int>> revealedTiles =
                TerrainGridManager.GetState().RevealedTiles;


            // Iterates over a copy of the dictionary so that keys can be removed from the live one
            // in the loop. The copy shares the same HashSet values, so RemoveWhere below also
            // edits the live sets.
            foreach (var revealedTileSectionKVP in new Dictionary<int, HashSet<int>>(TerrainGridManager.GetState()
                .RevealedTiles))
            {
                int xCoord = revealedTileSectionKVP.Key;
                if (xCoord < MinTileIndexX || xCoord > MaxTileIndexX)
                {
                    revealedTiles.Remove(xCoord);
                }
                else
                {
                    // Keys are X indices and sets hold Y indices. With bounds -128..127 on both
                    // axes, key 200 is removed whole, while key 5 keeps only Y values in
                    // -128..127.
                    revealedTileSectionKVP.Value.RemoveWhere(yPosition => yPosition < MinTileIndexY || yPosition > MaxTileIndexY);
                }
            }

            foreach (var revealedTileSectionKVP in revealedTiles)
            {
                foreach (var revealedTilesYPosition in revealedTileSectionKVP.Value)
                {
                    // The pruning above keeps these indices inside GlobalTiles, which is why the
                    // unchecked lookup is used here.
                    var revealedTile = UnsafeGetTile(revealedTileSectionKVP.Key, revealedTilesYPosition);
                    revealedTile.VisibilityController.SetVisibilityAfterDeserialize(PCTerrainGridTileVisibilityController.Visibility.Revealed);
                }
            }

            // Second saved map, keyed by visibility value, then by X index, then a list of Y
            // indices. It is applied after the revealed pass, so its visibility is set last for
            // any tile listed in both.
            foreach (var tileVisibilityKVP in TerrainGridManager.GetState().TilesVisibility)
            {
                foreach (var xCoord in tileVisibilityKVP.Value)
                {
                    foreach (var yCoord in xCoord.Value)
                    {
                        var tile = UnsafeGetTile(xCoord.Key, yCoord);
                        tile.VisibilityController.SetVisibilityAfterDeserialize(tileVisibilityKVP.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Comes from the first section after the Awake sort, the one with the highest z; it is
        /// null when no sections exist.
        /// </summary>
        public PCTerrainGridPrecalculatedMapData PrecalculatedMapData
        {
            get
            {
                if (TerrainSections == null || TerrainSections.Count == 0)
                {
                    return null;
                }

                return TerrainSections[0].PrecalculatedMapData;
            }
        }
                

        /// <summary>
        /// Same buffer cleanup as OnDestroy, done on quit as well.
        /// </summary>
        void OnApplicationQuit()
        {
            TerrainGridManager.CleanupTerrainDataBuffer();
            BuildingManager.CleanupSharedMaterialsCache();
        }

        /// <summary>
        /// Refreshes main terrain shader properties and material states based on positions and shows/hides grid
        /// Returns true if something is highlighted on screen / world
        /// </summary>
        public static bool RefreshTerrainGridMaterial(Material mainTerrainMaterial, Vector3 centerPosition, int slotsX, int slotsY, int radius, Vector3 highlightPosition, int highlightSlotsX, int highlightSlotsY, bool showGrid)
        {
            // The camera target is preferred as the shader's camera position; without a camera or
            // target the cursor position is used instead.
            if (PC.WorldView.RTS_Camera.Instance && PC.WorldView.RTS_Camera.Instance.CameraTarget)
            {
                mainTerrainMaterial.SetVector(ShaderPropertyIDs.CameraTargetPos, PC.WorldView.RTS_Camera.Instance.CameraTarget.position);
            }
            else
            {
                mainTerrainMaterial.SetVector(ShaderPropertyIDs.CameraTargetPos, centerPosition);
            }

            mainTerrainMaterial.SetVector(ShaderPropertyIDs.CursorGroundPos, centerPosition);
            mainTerrainMaterial.SetFloat(ShaderPropertyIDs.UnscaledTime, Time.unscaledTime);

            // True when anything is shown. Example: showGrid false and slots 0 × 0 give false,
            // unless the highlight branch below sets it.
            bool result = showGrid || slotsX > 0 || slotsY > 0;

            mainTerrainMaterial.SetVector(ShaderPropertyIDs.SelectionTargetPos, centerPosition);
            mainTerrainMaterial.SetInt(ShaderPropertyIDs.SelectedObjectSlotsX, slotsX);
            mainTerrainMaterial.SetInt(ShaderPropertyIDs.SelectedObjectSlotsY, slotsY);
            mainTerrainMaterial.SetInt(ShaderPropertyIDs.SelectedObjectRangeRadius, radius);

            mainTerrainMaterial.SetInt(ShaderPropertyIDs.ShowGridUnderCursor, showGrid ? 1 : 0);

            // A highlight needs both sizes above zero. Otherwise both highlight sizes are written
            // as 0, so a highlight from the previous frame does not stay on screen.
            if (highlightSlotsX > 0 && highlightSlotsY > 0)
            {
                result = true;
                mainTerrainMaterial.SetVector(ShaderPropertyIDs.HighlightTargetPos, highlightPosition);
                mainTerrainMaterial.SetInt(ShaderPropertyIDs.HighlightedObjectSlotsX, highlightSlotsX);
                mainTerrainMaterial.SetInt(ShaderPropertyIDs.HighlightedObjectSlotsY, highlightSlotsY);
            }
            else
            {
                mainTerrainMaterial.SetInt(ShaderPropertyIDs.HighlightedObjectSlotsX, 0);
                mainTerrainMaterial.SetInt(ShaderPropertyIDs.HighlightedObjectSlotsY, 0);
            }

            return result;
        }
        #endregion
        //-----------------------------
        #region Private methods

        private void AddTerrainSection(PCTerrainGridSectionController s, bool recalculateTypes)
        {
            // The section is initialized with this controller before its position is read.
            s.Initialize(this);
            Vector3 sectionPosition = s.ThisTerrain.GetPosition();

            // Floor keeps negative positions on the correct tile. Example with TerrainSize 1024
            // and 4 units per tile: a section at x = -1024 gives min -256, and its far edge gives
            // (−1024 + 1024) / 4 - 1 = -1, which does not lower a max that is already 255.
            MinTileIndexX = Mathf.Min(MinTileIndexX, Mathf.FloorToInt(sectionPosition.x / UnitsPerTile));
            MinTileIndexY = Mathf.Min(MinTileIndexY, Mathf.FloorToInt(sectionPosition.z / UnitsPerTile));
            MaxTileIndexX = Mathf.Max(MaxTileIndexX, Mathf.FloorToInt((sectionPosition.x + TerrainSize) / UnitsPerTile) - 1);
            MaxTileIndexY = Mathf.Max(MaxTileIndexY, Mathf.FloorToInt((sectionPosition.z + TerrainSize) / UnitsPerTile) - 1);
            
            

            // The camera may move one sixth of a section beyond the grid on each side. The limits
            // are only ever widened. Example: TerrainSize 1024 gives an integer margin of 170, so
            // min X tile -256 with 4 units per tile gives a limit of -1024 - 170 = -1194.
            Get_Main_RTS_Camera.limitMinX = Mathf.Min(Get_Main_RTS_Camera.limitMinX, MinTileIndexX * UnitsPerTile - TerrainSize / 6);
            Get_Main_RTS_Camera.limitMinY = Mathf.Min(Get_Main_RTS_Camera.limitMinY, MinTileIndexY * UnitsPerTile - TerrainSize / 6);
            Get_Main_RTS_Camera.limitMaxX = Mathf.Max(Get_Main_RTS_Camera.limitMaxX, (MaxTileIndexX+1) * UnitsPerTile + TerrainSize / 6);
            Get_Main_RTS_Camera.limitMaxY = Mathf.Max(Get_Main_RTS_Camera.limitMaxY, (MaxTileIndexY+1) * UnitsPerTile + TerrainSize / 6);
            
            
            // Inclusive bounds, hence the +1. Example: -256..255 gives 512.
            GlobalTilesCountX = MaxTileIndexX + 1 - MinTileIndexX;
            GlobalTilesCountY = MaxTileIndexY + 1 - MinTileIndexY;
            
            // Fill array with new sections if required
            int minTileX = Mathf.FloorToInt(MinTileIndexX * UnitsPerTile / TerrainSize);
            // Despite the names, these four values are section indices: tile bounds in world units
            // divided by TerrainSize. The expression is all int, so the division truncates before
            // FloorToInt sees it. Example: -256 × 4 / 1024 = -1, and (255 + 1) × 4 / 1024 = 1.
            int minTileY = Mathf.FloorToInt(MinTileIndexY * UnitsPerTile / TerrainSize);
            int maxTileX = Mathf.FloorToInt((MaxTileIndexX + 1) * UnitsPerTile / TerrainSize);
            int maxTileY = Mathf.FloorToInt((MaxTileIndexY + 1) * UnitsPerTile / TerrainSize);

            // This section's column and row in the table, counted from the lowest section.
            // Example: with the lowest section index -1, a section at x = 0 lands in column 1.
            int arrayXIndex = Mathf.FloorToInt(sectionPosition.x / TerrainSize) - minTileX;
            int arrayYIndex = Mathf.FloorToInt(sectionPosition.z / TerrainSize) - minTileY;
            
            

            // Grows the column list until it has maxTileX - minTileX columns. New columns go in
            // front when this section lies at or before slot j, which shifts the existing columns
            // to the right. Example: the table holds A at x = 0; adding B at x = -1024 inserts a
            // column at 0, so B is in column 0 and A moves to column 1.
            for (int j = 0; j < maxTileX - minTileX; j++)
            {
                if (TerrainSectionsArray.Count >= maxTileX - minTileX)
                {
                    break;
                }
                // Inserting at j instead of appending keeps the columns ordered by world X when
                // the grid grows toward negative X.
                if (arrayXIndex <= j)
                {
                    TerrainSectionsArray.Insert(j, new List<PCTerrainGridSectionController>());
                }
                else
                {
                    TerrainSectionsArray.Add(new List<PCTerrainGridSectionController>());
                }
            }
            
            List<PCTerrainGridSectionController> yList = TerrainSectionsArray[arrayXIndex];
            // Only this section's column gets null rows added, in front or behind by the same rule
            // as the columns, so columns may differ in length while TerrainSectionsCountY reads
            // column 0.
            for (int i = 0; i < maxTileY - minTileY; i++)
            {
                if (yList.Count >= maxTileY - minTileY)
                {
                    break;
                }
                
                if (arrayYIndex <= i)
                {
                    yList.Insert(i, null);
                }
                else
                {
                    yList.Add(null);
                }
            }
            
            // An empty cell takes the section. A cell already holding another section keeps its
            // first section and logs an error.
            if (TerrainSectionsArray[arrayXIndex][arrayYIndex] == null)
            {
                TerrainSectionsArray[arrayXIndex][arrayYIndex] = s;
            }
            else
            {
                if (TerrainSectionsArray[arrayXIndex][arrayYIndex] != s)
                {
                    Debug.LogError("We shouldnt' be here!");
                }
            }
            
            // Counts are refreshed after every section, since the next AddTerrainSection and the
            // texture size in Awake depend on them.
            TerrainSectionsCountX = TerrainSectionsArray.Count;
            if (TerrainSectionsCountX > 0)
            {
                TerrainSectionsCountY = TerrainSectionsArray[0].Count;
            }
            else
            {
                TerrainSectionsCountY = 0;
            }
            
            // Awake passes false here and recalculates tile types for all sections later.
            if (recalculateTypes)
            {
                s.RecalculateTileTypes();
            }
        }

        private void ExpandTerrainSections(Vector3 toPosition)
        {
        }

        private PCTerrainGridSectionController CreateTerrainSection(Vector3 atPosition)
        {
            return null;
        }

        #endregion
        //-----------------------------
        #region Utility

        public static bool ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(int rotationIndex)
        {
            // Odd rotation indices swap the footprint's X and Y. Example: 1 → (1 + 1) % 2 == 0
            // gives true, 2 → 3 % 2 gives false, 3 → true.
            return (rotationIndex + 1) % 2 == 0;
        }

        public static Vector2Int GetSlotSizeInWorld(Vector2Int size, int rotationIndex)
        {
            // Example: a (3, 2) footprint at rotation 1 covers 2 tiles on X and 3 on Y in the
            // world.
            if (ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotationIndex))
            {
                return new Vector2Int(size.y, size.x);
            }
            else
            {
                return size;
            }
        }
        
        /// <summary>
        /// Returns null when the archetype has no tile groups, and the single shared group when it
        /// has only one. Otherwise the group is picked per footprint cell (x, y) through
        /// GetTileGroupIndex.
        /// </summary>
        private PCTilesDefinitionsGroupInstance GetTilesGroupByIndex(IVisibleArchetype objectArchetype, int x, int y, int sizeX, int sizeY, int rotation)
        {
            PCTilesDefinitionsGroupInstance tilesGroup = null;
            if (objectArchetype.HaveTilesGroups())
            {
                if (objectArchetype.IsSingleTilesGroups())
                {
                    tilesGroup = objectArchetype.GetFirstTilesGroup();
                }
                else
                {
                    int groupIndex = GetTileGroupIndex(x, y, sizeX, sizeY, rotation);
                    tilesGroup = objectArchetype.TilesGroups[groupIndex];
                }
            }
            return tilesGroup;
        }
        
        /// <summary>
        /// Maps a footprint cell to a group index by rotation: 0 is row-major, 2 is the same order
        /// reversed, 1 and 3 are column-major forward and reversed. Example with sizeX 3, sizeY 2,
        /// cell (1, 1): rotation 0 → 4, 1 → 3, 2 → 1, 3 → 2. Any other rotation value gives 0.
        /// </summary>
        private int GetTileGroupIndex(int x, int y, int sizeX, int sizeY, int rotation)
        {
            switch (rotation)
            {
                case 0:
                    return sizeX * y + x;

                case 1:
                    return sizeY * x + y;

                case 2:
                    return sizeY * sizeX - 1 - (sizeX * y + x);

                case 3:
                    return sizeY * sizeX - 1 - (sizeY * x + y);

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Tests whether an object's tile rectangle, given by its bottom-left and top-right tiles,
        /// reaches a rectangle that already includes range tiles of margin, with rounded corners. A
        /// null tile gives false.
        /// </summary>
        public static bool AreRectTilesInRectWithAdditionalRange(PCTerrainGridTile bottomLeftTile, PCTerrainGridTile topRightTile, 
                                                                 int rectMinX, int rectMinY, int rectMaxX, int rectMaxY, 
                                                                 int range)
        {
            // First a plain overlap test of both rectangles; the corner rounding below only
            // narrows this result.
            if (bottomLeftTile != null && topRightTile != null 
                                       && topRightTile.GlobalIndex_X >= rectMinX && bottomLeftTile.GlobalIndex_X <= rectMaxX 
                                       && topRightTile.GlobalIndex_Y >= rectMinY && bottomLeftTile.GlobalIndex_Y <= rectMaxY)
            {
                if(range > 0)
                {
                    // xDiff is how far the object reaches into the right margin, or failing that
                    // into the left margin, and yDiff the same for top or bottom. Only when both
                    // are positive does the object sit in a corner of the margin.
                    int xDiff = bottomLeftTile.GlobalIndex_X - (rectMaxX - range);
                    if (xDiff <= 0)
                    {
                        xDiff = rectMinX + range - topRightTile.GlobalIndex_X;
                    }

                    int yDiff = bottomLeftTile.GlobalIndex_Y - (rectMaxY - range);
                    if (yDiff <= 0)
                    {
                        yDiff = rectMinY + range - topRightTile.GlobalIndex_Y;
                    }

                    // Corner tiles must lie within range + 0.5 of the inner rectangle's corner.
                    // Example: rect 0..20, range 5, single tile at (18, 19): diffs 3 and 4,
                    // distance 5 ≤ 5.5, so true. At (19, 19): diffs 4 and 4, distance 5.66, so
                    // false.
                    if (xDiff > 0 && yDiff > 0)
                    {
                        float distance = new Vector2(xDiff, yDiff).magnitude;
                        if(distance > range + 0.5f) 
                            return false;
                    }
                }
                return true;
            }
            return false;
        }
        #endregion

        #region Query

        public Vector3 CalculateSnappedCenterPosition(Vector3 curPos, int slotsX, int slotsY, bool ignoreY = false, bool ignoreRoofTops = false, bool snapToWaterSurface = false)
        {
            return CalculateSnappedCenterPositionAndNormal(curPos, slotsX, slotsY, out _, ignoreY, ignoreRoofTops, snapToWaterSurface);
        }

        /// <summary>
        /// Snaps a world position to the placement grid for a slotsX × slotsY footprint and
        /// optionally drops it onto the ground by raycast. Odd sizes snap to tile centers and even
        /// sizes to tile edges.
        /// </summary>
        public Vector3 CalculateSnappedCenterPositionAndNormal(Vector3 curPos, int slotsX, int slotsY, out Vector3 normal, bool ignoreY = false, bool ignoreRoofTops = false, bool snapToWaterSurface = false)
        {
            Vector3 result = curPos;
            normal = Vector3.up;
            float scaleModifier = UnitsPerTile;
            Vector2 offset2D = Vector2.zero;
            // The 0.5 offset makes the rounding land on tile centers instead of edges for odd
            // sizes.
            if (slotsX % 2 != 0)
            {
                offset2D.x = 0.5f;
            }
            if (slotsY % 2 != 0)
            {
                offset2D.y = 0.5f;
            }
            // Example with 4 units per tile and x = 5: for 3 slots, round(1.25 + 0.5) = 2 → 8 - 2
            // = 6, the center of tile 4..8; for 2 slots, round(1.25) = 1 → 4, a tile edge.
            result.x = Mathf.Round((result.x / scaleModifier) + offset2D.x) * scaleModifier + scaleModifier * -offset2D.x;
            result.z = Mathf.Round((result.z / scaleModifier) + offset2D.y) * scaleModifier + scaleModifier * -offset2D.y;
            // With ignoreY the input height is kept and normal stays up.
            if (!ignoreY)
            {
                result.y = GetTerrainHeightAndNormalAtPosition(result, out normal, ignoreRoofTops);
                // Lifts positions below the shallow water level onto the water surface when
                // requested.
                if (snapToWaterSurface && result.y < WaterManager.ShallowWaterLevel)
                {
                    result.y = WaterManager.ShallowWaterLevel;
                }
            }

            return result;
        }
        
        /// <summary>
        /// Returns true with the table cell for a global tile index, which may be null where no
        /// section exists. It returns false for indices that fall outside the section table.
        /// </summary>
        public bool GetSectionByTileIndex(int tX, int tY, out PCTerrainGridSectionController toReturn)
        {
            toReturn = null;

            int scaleTmp = UnitsPerTile;
            int terrainSizeTmp = TerrainSize;

            // Example: MinTileIndexX -256, 4 units per tile, TerrainSize 1024: tile -1 → 255 × 4 /
            // 1024 = 0, tile 0 → 1024 / 1024 = 1.
            int xIndex = ((tX - MinTileIndexX) * scaleTmp) / terrainSizeTmp;
            int yIndex = ((tY - MinTileIndexY) * scaleTmp) / terrainSizeTmp;
            
            // Checks the column and row against the section counts; the row bound comes from
            // column 0.
            if (xIndex < 0 || yIndex < 0 || xIndex >= TerrainSectionsCountX || yIndex >= TerrainSectionsCountY)
            {
                return false;
            }

            // Can be null for a hole in the section grid even though the method returns true.
            toReturn = TerrainSectionsArray[xIndex][yIndex];
            return true;
        }

        /// <summary>
        /// Section lookup by world X/Z. It returns null outside the grid, or with safe set it
        /// clamps to the nearest edge section.
        /// </summary>
        public PCTerrainGridSectionController GetSectionByPosition(float fx, float fz, bool safe = false)
        {
            int scaleTmp = UnitsPerTile;
            int terrainSizeTmp = TerrainSize;

            // FloorToInt rounds negative offsets down, so positions just left of the grid give -1
            // and fail the range test.
            int xIndex = Mathf.FloorToInt((fx - MinTileIndexX * scaleTmp) / terrainSizeTmp);
            int yIndex = Mathf.FloorToInt((fz - MinTileIndexY * scaleTmp) / terrainSizeTmp);

            // Clamping happens before the range test, so with safe set only an empty table cell
            // can still produce null.
            if (safe)
            {
                xIndex = Mathf.Clamp(xIndex, 0, TerrainSectionsCountX - 1);
                yIndex = Mathf.Clamp(yIndex, 0, TerrainSectionsCountY - 1);
            }
            
            if (xIndex < 0 || yIndex < 0 || xIndex >= TerrainSectionsCountX || yIndex >= TerrainSectionsCountY)
            {
                return null;
            }

            return TerrainSectionsArray[xIndex][yIndex];
        }

        /// <summary>
        /// Converts world X/Z into the global index of the tile that contains it, for grids with
        /// tile 0 starting at world 0.
        /// </summary>
        public bool GetTileGlobalIndexByPosition(float fx, float fz, out int x, out int y, bool safe = false)
        {
            int unitsPerTileTmp = UnitsPerTile;
            float halfUnitsPerTile = 0.5f * unitsPerTileTmp;

            // Example with 4 units per tile: fx 5 → round(0.75) = 1, tile 4..8. Exact tile edges
            // follow Math.Round's default round-half-to-even rule: fx 4 → round(0.5) = 0, fx 8 →
            // round(1.5) = 2.
            x = (int)Math.Round((fx - halfUnitsPerTile) / unitsPerTileTmp);
            y = (int)Math.Round((fz - halfUnitsPerTile) / unitsPerTileTmp);

            // With safe set, positions outside are clamped to the edge tile and the method always
            // returns true. Without it, false means out of bounds, but x and y still hold the
            // unclamped indices.
            if (safe)
            {
                x = Mathf.Clamp(x, MinTileIndexX, MaxTileIndexX);
                y = Mathf.Clamp(y, MinTileIndexY, MaxTileIndexY);
            }
            else
            {
                if (x < MinTileIndexX || y < MinTileIndexY || x > MaxTileIndexX || y > MaxTileIndexY)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Collects the distinct sections under the four corners of a width × length area centered
        /// on tile (tX, tY), grown by margin tiles on every side.
        /// </summary>
        public List<PCTerrainGridSectionController> GetSectionsByArea(int tX, int tY, int width, int length, int margin = 0)
        {
            List<PCTerrainGridSectionController> sectionsAffected = new List<PCTerrainGridSectionController>();
            PCTerrainGridSectionController section = null;

            // preparation de l'intervalle des tiles couvert par l'objet a spawn en fonction du centre occuppé par l'objet
            // calcul de l'intervalle selon le nombre de slots traversé
            int halfwidthInf = -Mathf.FloorToInt(((float)width) / 2f);
            // Sup is nudged so that Sup - Inf equals width. Example: width 3 gives -1 and 1,
            // difference 2 < 3, so Sup becomes 2; width 4 gives -2 and 2, unchanged.
            int halfwidthSup = Mathf.FloorToInt(((float)width) / 2f);
            int widthAdjust = (-halfwidthInf + halfwidthSup);
            if (widthAdjust > width)
            {
                halfwidthSup--;
            }
            if (widthAdjust < width)
            {
                halfwidthSup++;
            }

            halfwidthInf -= margin;
            halfwidthSup += margin;

            int halflengthInf = -Mathf.FloorToInt(((float)length) / 2f);
            int halflengthSup = Mathf.FloorToInt(((float)length) / 2f);
            int lengthAdjust = (-halflengthInf + halflengthSup);
            if (lengthAdjust > length)
            {
                halflengthSup--;
            }
            if (lengthAdjust < length)
            {
                halflengthSup++;
            }

            halflengthInf -= margin;
            halflengthSup += margin;

            // traitement du rectangle derrière l'objet à spawn en tant que référence ou origine = topLeft
            if (GetSectionByTileIndex(tX + halfwidthInf, tY + halflengthInf, out section))
            {
                if (!sectionsAffected.Contains(section))
                {
                    sectionsAffected.Add(section);
                }
            }

            // traitement du rectangle à la destination de l'objet à spawn en tant que référence ou origine = TopRight
            if (GetSectionByTileIndex(tX + halfwidthSup, tY + halflengthInf, out section))
            {
                if (!sectionsAffected.Contains(section))
                {
                    sectionsAffected.Add(section);
                }
            }

            // traitement du rectangle correspondant à l'origine de l'objet à spawn en tant que référence ou origine = BottomLeft
            if (GetSectionByTileIndex(tX + halfwidthInf, tY + halflengthSup, out section))
            {
                if (!sectionsAffected.Contains(section))
                {
                    sectionsAffected.Add(section);
                }
            }

            // traitement du rectangle originellement à la position mouse pour l'origine de l'objet à spawn 
            if (GetSectionByTileIndex(tX + halfwidthSup, tY + halflengthSup, out section))
            {
                if (!sectionsAffected.Contains(section))
                {
                    sectionsAffected.Add(section);
                }
            }

            return sectionsAffected;
        }
        #endregion

        #region Query: Get tiles

        /// <summary>
        /// The eight helpers below pass a fixed (dx, dy) to the tile's own GetNeighborTile: left
        /// and right move on X, bottom and top move on Y.
        /// </summary>
        public PCTerrainGridTile GetLeftNeighborTile(PCTerrainGridTile sourceTile)
        {
            return sourceTile.GetNeighborTile(-1, 0);
        }

        public PCTerrainGridTile GetRightNeighborTile(PCTerrainGridTile sourceTile)
        {
            return sourceTile.GetNeighborTile(1, 0);
        }

        public PCTerrainGridTile GetBottomNeighborTile(PCTerrainGridTile sourceTile)
        {
            return sourceTile.GetNeighborTile(0, -1);
        }

        public PCTerrainGridTile GetTopNeighborTile(PCTerrainGridTile sourceTile)
        {
            return sourceTile.GetNeighborTile(0, 1);
        }

        public PCTerrainGridTile GetLeftBottomNeighborTile(PCTerrainGridTile sourceTile)
        {
            return sourceTile.GetNeighborTile(-1, -1);
        }

        public PCTerrainGridTile GetRightBottomNeighborTile(PCTerrainGridTile sourceTile)
        {
            return sourceTile.GetNeighborTile(1, -1);
        }

        public PCTerrainGridTile GetLeftTopNeighborTile(PCTerrainGridTile sourceTile)
        {
            return sourceTile.GetNeighborTile(-1,1);
        }

        public PCTerrainGridTile GetRightTopNeighborTile(PCTerrainGridTile sourceTile)
        {
            return sourceTile.GetNeighborTile(1, 1);
        }

        /// <summary>
        /// The order of the tiles in the array is ordered from left to right then down and up
        /// </summary>
        public IReadOnlyList<PCTerrainGridTile> GetAllNeighborTiles(PCTerrainGridTile sourceTile)
        {
            // The outer loop runs over X and the inner one over Y, and offset (0, 0) is requested
            // too. Null neighbors are skipped, so near the grid edge the list is shorter than
            // nine.
            var neighbors = new List<PCTerrainGridTile>();
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    var neighbor = sourceTile.GetNeighborTile(i, j);
                    if (neighbor != null)
                    {
                        neighbors.Add(neighbor);
                    }
                }
            }
            return neighbors;
        }

        public void GetHorizontalAndVerticalNeighborTiles(PCTerrainGridTile sourceTile, out PCTerrainGridTile left, out PCTerrainGridTile right, out PCTerrainGridTile down, out PCTerrainGridTile up)
        {
            left = sourceTile.GetNeighborTile(-1, 0);
            right = sourceTile.GetNeighborTile(1, 0);
            down = sourceTile.GetNeighborTile(0, -1);
            up = sourceTile.GetNeighborTile(0, 1);
        }

        /// <summary>
        /// Looks up a tile for each offset relative to sourceTile through the bounds-checked
        /// GetTile.
        /// </summary>
        public IReadOnlyList<PCTerrainGridTile> GetTilesByOffsets(PCTerrainGridTile sourceTile, bool withNulls, params (int x, int y)[] offsets)
        {
            GetTilesByOffsets_Cache.Clear();
            foreach (var tuple in offsets)
            {
                var t = GetTileByOffset(sourceTile, tuple.x, tuple.y);
                // With withNulls set, missing tiles are kept as null, so result i still matches
                // offsets[i]. Without it the list is compacted.
                if (withNulls || t != null)
                {
                    GetTilesByOffsets_Cache.Add(t);
                }
            }
            // Returns a copy, so the reused cache can be cleared by the next call without
            // affecting this result.
            return GetTilesByOffsets_Cache.ToList();
        }

        public PCTerrainGridTile GetTileByOffset(PCTerrainGridTile sourceTile, int tX, int tY)
        {
            return GetTile(sourceTile.GlobalIndex_X + tX, sourceTile.GlobalIndex_Y + tY);
        }

        /// <summary>
        /// No bounds check: indices outside the bounds throw IndexOutOfRangeException from the
        /// array access.
        /// </summary>
        public PCTerrainGridTile UnsafeGetTile(Vector2Int coords)
        {
            return GlobalTiles[coords.x - MinTileIndexX, coords.y - MinTileIndexY];
        }

        public PCTerrainGridTile UnsafeGetTile(int tX, int tY)
        {
            return GlobalTiles[tX - MinTileIndexX, tY - MinTileIndexY];
        }

        public PCTerrainGridTile GetTile(Vector2Int coords)
        {
            return GetTile(coords.x, coords.y);
        }

        /// <summary>
        /// Null outside the inclusive bounds. Inside them it can still be null where no section
        /// provided a tile.
        /// </summary>
        public PCTerrainGridTile GetTile(int tX, int tY)
        {
            if (tX < MinTileIndexX) return null;
            if (tY < MinTileIndexY) return null;
            if (tX > MaxTileIndexX) return null;
            if (tY > MaxTileIndexY) return null;
            
            return GlobalTiles[tX - MinTileIndexX, tY - MinTileIndexY];
        }

        /// <summary>
        /// Returns true for any index inside the bounds, even when the stored tile is null.
        /// </summary>
        public bool TryGetTile(int tX, int tY, out PCTerrainGridTile tile)
        {
            tile = null;
            if (tX < MinTileIndexX) return false;
            if (tY < MinTileIndexY) return false;
            if (tX > MaxTileIndexX) return false;
            if (tY > MaxTileIndexY) return false;
            
            tile = GlobalTiles[tX - MinTileIndexX, tY - MinTileIndexY];
            return true;
        }

        /// <summary>
        /// Resolves through the section table and the section's own lookup instead of GlobalTiles.
        /// Awake uses this to fill GlobalTiles.
        /// </summary>
        public PCTerrainGridTile GetTileFromSection(int tX, int tY)
        {
            if (GetSectionByTileIndex(tX, tY, out var toReturn) && toReturn.GetTileByGlobalIndex(tX, tY, out var tile))
            {
                return tile;
            }
            return null;
        }
        
        public bool TryGetTileFromSection(int tX, int tY, out PCTerrainGridTile tile)
        {
            tile = null;
            return GetSectionByTileIndex(tX, tY, out var toReturn) && toReturn.GetTileByGlobalIndex(tX, tY, out tile);
        }

        private PCTerrainGridTile GetTileAtPos2D(float fx, float fz)
        {
            if (GetTileGlobalIndexByPosition(fx, fz, out int tX, out int tY))
            {
                return GlobalTiles[tX - MinTileIndexX, tY - MinTileIndexY];
            }

            return null;
        }

        /// <summary>
        /// Clamps to the nearest edge tile, so it only yields null where GlobalTiles holds null.
        /// </summary>
        private PCTerrainGridTile GetSafeTileAtPos2D(float fx, float fz)
        {
            if (GetTileGlobalIndexByPosition(fx, fz, out int tX, out int tY, true))
            {
                return GlobalTiles[tX - MinTileIndexX, tY - MinTileIndexY];
            }

            return null;
        }

        public PCTerrainGridTile GetTileAtPos(Vector3 pos)
        {
            return GetTileAtPos2D(pos.x, pos.z);
        }

        public PCTerrainGridTile GetSafeTileAtPos(Vector3 pos)
        {
            return GetSafeTileAtPos2D(pos.x, pos.z);
        }

        /// <summary>
        /// Finds the tile the footprint centers on. Even sizes are centered on a tile edge, so the
        /// position is moved half a tile toward +X/+Z to pick the tile just past that edge.
        /// </summary>
        public PCTerrainGridTile GetSafeTileAtPosForObject(IVisibleArchetype objectArchetype, Vector3 atPosition, bool shouldSwapSlotSize, int scaleBonus)
        {
            if (objectArchetype == null)
            {
                Debug.LogError("GetSafeTileAtPosForObject: objectArchetype == null! - We shouldn't be here!");
                return null;
            }

            Vector2Int slots = GetSlotsSizeForObject(objectArchetype, shouldSwapSlotSize, scaleBonus);

            Vector3 fixedPosition = atPosition;
            // Example with 4 units per tile: a 2-wide object centered on the edge at x = 8 is
            // looked up at x = 10, which is tile 2 (8..12).
            if (slots.x % 2 == 0)
            {
                fixedPosition.x += 0.5f * UnitsPerTile;
            }
            if (slots.y % 2 == 0)
            {
                fixedPosition.z += 0.5f * UnitsPerTile;
            }
            return GetTileAtPos(fixedPosition);
        }
        
        /// <summary>
        /// Returns the footprint after rotation swap and scale bonus. A null archetype logs an
        /// error and gives (0, 0).
        /// </summary>
        public Vector2Int GetSlotsSizeForObject(IVisibleArchetype objectArchetype, bool shouldSwapSlotSize, int scaleBonus)
        {
            Vector2Int slots = Vector2Int.zero;
            if (objectArchetype == null)
            {
                Debug.LogError("GetSlotsSizeForObject: objectArchetype == null! - We shouldn't be here!");
            }
            else
            {
                slots = objectArchetype.GetSize();

                if (shouldSwapSlotSize)
                {
                    int oldX = slots.x;
                    slots.x = slots.y;
                    slots.y = oldX;
                }

                // The bonus widens both axes equally. Example: size (2, 3) with bonus 1 gives (3,
                // 4).
                if (scaleBonus != 0)
                {
                    slots += Vector2Int.one * scaleBonus;
                }
            }

            return slots;
        }

        /// <summary>
        /// Picks the center tile closest to the cursor at which the new object fits flush against
        /// existing content or on top of it. It scans the footprint plus one tile for content
        /// center tiles, tries a position on each side of each of them, and keeps the nearest
        /// candidate that passes a full CheckAreaForObject. It returns null when nothing qualifies.
        /// </summary>
        public PCTerrainGridTile GetBestCenterTileForNewObject(IVisibleArchetype objectArchetype, Vector3 atPosition, bool shouldSwapSlotSize, int scaleBonus, int rotationIndex, bool canFixRotation = false, bool alignToEveryTile = false)
        {
            if (objectArchetype == null)
            {
                Debug.LogError("GetBestCenterTileForNewObject: objectArchetype == null! - We shouldn't be here!");
                return null;
            }

            PCTerrainGridTile result = null;
            float resultMagnitude = float.MaxValue;

            // The footprint includes the rotation swap and scale bonus and is used for both the
            // scan area and the side offsets.
            Vector2Int slots = GetSlotsSizeForObject(objectArchetype, shouldSwapSlotSize, scaleBonus);

            Vector3 fixedPosition = atPosition;
            if (slots.x % 2 == 0)
            {
                fixedPosition.x += 0.5f * UnitsPerTile;
            }
            if (slots.y % 2 == 0)
            {
                fixedPosition.z += 0.5f * UnitsPerTile;
            }
            // Clamped lookup, so a cursor outside the grid still yields an edge tile; null only
            // where GlobalTiles holds null.
            PCTerrainGridTile tileToUse = GetSafeTileAtPos(fixedPosition);

            if (tileToUse == null)
            {
                return null;
            }

            // Builds a half-open range [min, max) with exactly slots tiles. Example: slots 3 →
            // [-1, 2), slots 2 → [-1, 1), slots 4 → [-2, 2). The Raw values keep the range before
            // the adjustment.
            int slotsWxf = slots.x;
            int minXRaw = -Mathf.FloorToInt(((float)slotsWxf) / 2f);
            int minX = minXRaw;
            int maxXRaw = Mathf.FloorToInt(((float)slotsWxf) / 2f);
            int maxX = maxXRaw;
            int tempDiffX = -minX + maxX;
            if (tempDiffX > slots.x)
            {
                maxX--;
            }
            if (tempDiffX < slots.x)
            {
                maxX++;
            }

            int slotsHyf = slots.y;
            int minYRaw = -Mathf.FloorToInt(((float)slotsHyf) / 2f);
            int minY = minYRaw;
            int maxYRaw = Mathf.FloorToInt(((float)slotsHyf) / 2f);
            int maxY = maxYRaw;
            int tempDiffY = -minY + maxY;
            if (tempDiffY > slots.y)
            {
                maxY--;
            }
            if (tempDiffY < slots.y)
            {
                maxY++;
            }

            // One extra tile on every side, so content just outside the footprint is found as
            // well.
            int marginSize = 1;
            minX -= marginSize;
            maxX += marginSize;
            minY -= marginSize;
            maxY += marginSize;
            
            List<PCTerrainGridTile> okTiles = new List<PCTerrainGridTile>();
            List<PCTerrainGridTile> okMainTiles = new List<PCTerrainGridTile>();

            // realMinX and realMinY only advance for X or Y strictly between the raw bounds, and
            // they serve as the footprint cell passed to GetTilesGroupByIndex. realMinY restarts
            // for each column.
            int realMinX = 0;
            for (int x = minX; x < maxX; x++)
            {
                if(x > minXRaw && x < maxXRaw)
                {
                    realMinX++;
                }
                int realMinY = 0;
                for (int y = minY; y < maxY; y++)
                {
                    if (y > minYRaw && y < maxYRaw)
                    {
                        realMinY++;
                    }
                    var potentiallyValidTile = GetTile(tileToUse.GlobalIndex_X + x, tileToUse.GlobalIndex_Y + y);
                    if (potentiallyValidTile != null)
                    {
                        PCTerrainGridTile tile = potentiallyValidTile;
                        // With alignToEveryTile set, any tile in the scan is a candidate.
                        if (!alignToEveryTile)
                        {
                            // Otherwise a tile stands for the center tile of its content; a tile
                            // without a content center counts only when it holds a road.
                            tile = potentiallyValidTile.Content.GetContentCenterTile();
                            if (tile == null)
                            {
                                var structure = potentiallyValidTile.Content.GetStructure();
                                if (structure && structure.GetStructureType() == EStructureType.Road)
                                {
                                    tile = potentiallyValidTile;
                                }
                            }
                        }

                        if (tile != null)
                        {
                            // Picks the tile group that applies to this cell of the new footprint,
                            // used by the availability check below.
                            PCTilesDefinitionsGroupInstance groupInstance = GetTilesGroupByIndex(objectArchetype, realMinX, realMinY, slots.x, slots.y, rotationIndex);

                            // Tests the scanned tile itself, not the mapped center, with ground
                            // angle ignored and region availability checked.
                            bool isAvailableTile = IsTileAvailableForNewContent(potentiallyValidTile, objectArchetype, shouldSwapSlotSize, canFixRotation, 
                                true, false, true, false, 
                                groupInstance);
                            
                            // A clear tile passes the test, holds content, and is that content's
                            // own center.
                            bool isClearTile = isAvailableTile && tile.Content.IsSomeContent() && tile.Content.GetContentCenterTile() == tile;

                            // okTiles collects blocked tiles and clear centers. Each one is an
                            // anchor next to which a position is tried.
                            if ((!isAvailableTile || isClearTile) && !okTiles.Contains(tile))
                            {
                                okTiles.Add(tile);
                            }

                            // Only clear centers can become a result: a candidate must be in
                            // okMainTiles.
                            if (isClearTile && !okMainTiles.Contains(tile))
                            {
                                okMainTiles.Add(tile);
                            }
                        }
                    }
                }
            }

            List<PCTerrainGridTile> tilesToCheckNearBy = null;
            foreach (PCTerrainGridTile okTile in okTiles)
            {
                // An empty anchor counts as a 1 × 1 footprint.
                int okTileContentSlotsX = 1;
                int okTileContentSlotsY = 1;
                if (okTile.Content.IsSomeContent())
                {
                    okTileContentSlotsX = okTile.Content.GetContentSlotsXInWorld();
                    okTileContentSlotsY = okTile.Content.GetContentSlotsYInWorld();
                }

                // Moves even-sized content half a tile back toward -X/-Z. This undoes the
                // half-tile shift used when mapping positions to center tiles and gives its visual
                // center.
                Vector3 okTilePosition = okTile.CenterPosition;
                if (okTileContentSlotsX % 2 == 0)
                {
                    okTilePosition.x -= 0.5f * UnitsPerTile;
                }
                if (okTileContentSlotsY % 2 == 0)
                {
                    okTilePosition.z -= 0.5f * UnitsPerTile;
                }

                var heightReduction = new Vector2(atPosition.x - okTilePosition.x, atPosition.z - okTilePosition.z);
                float heightReductionMagnitude = heightReduction.magnitude;
                const int marginX = 1;
                const int marginY = 1;

                // Tries the eight positions around the anchor and the anchor itself; (0, 0) stands
                // for placing on top of it.
                for (int marginThisX = -marginX; marginThisX <= marginX; marginThisX++)
                {
                    for (int marginThisY = -marginY; marginThisY <= marginY; marginThisY++)
                    {
                        // Placing on top is only tried when the anchor is itself a clear center.
                        bool isCenterTile = marginThisX == 0 && marginThisY == 0;
                        bool containsThisTile = okMainTiles.Contains(okTile);
                        if (isCenterTile && !containsThisTile)
                        {
                            continue;
                        }


                        bool swapSlots = shouldSwapSlotSize;
                        Vector2Int checkedSlots = slots;
                        
                        // When rotation may be adjusted and the object replaces the anchor in
                        // place, the anchor's footprint and rotation swap are used instead of the
                        // new object's.
                        if (canFixRotation && isCenterTile && containsThisTile)
                        {
                            checkedSlots = new Vector2Int(okTileContentSlotsX, okTileContentSlotsY);
                            
                            swapSlots = okTile.Content.ShouldSwapSlotSizeBecauseOfContentRotation();
                        }
                        
                        
                        // Steps from the anchor's center by half of each footprint so the two
                        // touch. Floor with +0.01 absorbs float error. Example: anchor 2 wide
                        // covering okX-1..okX, new object 3 wide: toward +X, floor(2.5) = 2 gives
                        // center okX+2 covering okX+1..okX+3.
                        int neighborTileX = okTile.GlobalIndex_X + Mathf.FloorToInt(okTileContentSlotsX / 2f + checkedSlots.x / 2f + 0.01f) * marginThisX;
                        // For even-sized anchors on the -X side, and odd-sized ones on the +X
                        // side, the ceiling is used. Example: the same 2-wide anchor toward -X
                        // gives ceil(2.49) = 3, center okX-3 covering okX-4..okX-2, flush with
                        // okX-1.
                        if ((marginThisX < 0 && okTileContentSlotsX % 2 == 0) || (marginThisX > 0 && okTileContentSlotsX % 2 != 0))
                        {
                            neighborTileX = okTile.GlobalIndex_X + Mathf.CeilToInt(okTileContentSlotsX / 2f + checkedSlots.x / 2f - 0.01f) * marginThisX;
                        }
                        // Straight above or below an anchor of a different width, the cursor's own
                        // column is used, so the object can slide along that side instead of
                        // centering on it.
                        if (marginThisX == 0 && okTileContentSlotsX != checkedSlots.x)
                        {
                            neighborTileX = tileToUse.GlobalIndex_X;
                        }
                        
                        int neighborTileY = okTile.GlobalIndex_Y + Mathf.FloorToInt(okTileContentSlotsY / 2f + checkedSlots.y / 2f + 0.01f) * marginThisY;
                        if ((marginThisY < 0 && okTileContentSlotsY % 2 == 0) || (marginThisY > 0 && okTileContentSlotsY % 2 != 0))
                        {
                            neighborTileY = okTile.GlobalIndex_Y + Mathf.CeilToInt(okTileContentSlotsY / 2f + checkedSlots.y / 2f - 0.01f) * marginThisY;
                        }
                        if (marginThisY == 0 && okTileContentSlotsY != checkedSlots.y)
                        {
                            neighborTileY = tileToUse.GlobalIndex_Y;
                        }
                        
                        // The candidate must itself be a clear center found in the scan, so
                        // results always sit on existing content centers.
                        PCTerrainGridTile extraTile = GetTile(neighborTileX, neighborTileY);
                        
                        if (extraTile != null && okMainTiles.Contains(extraTile))
                        {
                            // World center of the candidate, with even axes moved half a tile back
                            // so it matches how CheckAreaForObject maps positions.
                            Vector3 extraTilePosition = extraTile.CenterPosition;
                            if (checkedSlots.x % 2 == 0)
                            {
                                extraTilePosition.x -= 0.5f * UnitsPerTile;
                            }
                            if (checkedSlots.y % 2 == 0)
                            {
                                extraTilePosition.z -= 0.5f * UnitsPerTile;
                            }


                            heightReduction = new Vector2(atPosition.x - extraTilePosition.x, atPosition.z - extraTilePosition.z);
                            heightReductionMagnitude = heightReduction.magnitude;
                            
                            // Keeps the candidate nearest to the cursor. The full area check runs
                            // only when a candidate would be closer, with ground, region
                            // availability and ignored slope. It reuses TEMP_Tiles, so any earlier
                            // out list from CheckAreaForObject is emptied here.
                            if (heightReductionMagnitude < resultMagnitude 
                                && CheckAreaForObject(out tilesToCheckNearBy, objectArchetype, extraTilePosition, swapSlots,
                                                      false, scaleBonus, 
                                                      rotationIndex, true, 0, false, false, true, true))
                            {
                                result = extraTile;
                                resultMagnitude = heightReductionMagnitude;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Null-tolerant wrapper that forwards the options to the tile's own check and fixes two of
        /// its flags to false.
        /// </summary>
        public bool IsTileAvailableForNewContent(PCTerrainGridTile tile, 
                                                 IVisibleArchetype objectArchetype = null,
                                                 bool shouldSwapSlotSize = false,
                                                 bool canFixRotation = false,
                                                 bool ignoreAngleToFlatGround = false, 
                                                 bool ignoreResourceCenterCheck = false,
                                                 bool checkRegionAvailability = false,
                                                 bool isCurrentSelection = false,
                                                 PCTilesDefinitionsGroupInstance requiredGroup = null,
                                                 PCTerrainGridSelectionStatusCollection selectionStatusCollection = null,
                                                 bool ignoreStructures = false,
                                                 bool withWarning = false,
                                                 PCTerrainGridTile.ConstructionRequestsReceiversChecker constructionRequestsReceiversChecker = null)
        {
            if (tile == null)
            {
                return false;
            }
            return tile.IsAvailableForNewContent(objectArchetype, shouldSwapSlotSize, canFixRotation,
                                                 ignoreAngleToFlatGround, ignoreResourceCenterCheck, 
                                                 checkRegionAvailability, isCurrentSelection, false, requiredGroup, selectionStatusCollection, ignoreStructures, false, withWarning, constructionRequestsReceiversChecker);
        }

        /// <summary>
        /// Plain availability with no archetype and no rotation swap; a null tile gives false.
        /// </summary>
        public bool IsTileAvailable(PCTerrainGridTile tile)
        {
            if (tile == null)
            {
                return false;
            }
            return tile.IsAvailableForNewContent(null, false);
        }
        
        /// <summary>
        /// Copies the shared TEMP_Tiles into a new list, so the result survives later area checks.
        /// It returns null when the check fails.
        /// </summary>
        public List<PCTerrainGridTile> GetTileListForNewObject(IVisibleArchetype objectArchetype, Vector3 pos, bool shouldSwapSlotSize, int scaleBonus, int rotationIndex, bool checkGround = false, int marginSize = 0, bool updateInteractionTexture = false, bool haveMaterials = false)
        {
            // check if it's possible to build it at the current location, and if so get concerned tiles
            if (CheckAreaForObject(out var tileListToCheck, objectArchetype, pos, shouldSwapSlotSize, false, scaleBonus, rotationIndex, checkGround, marginSize, updateInteractionTexture, haveMaterials) && tileListToCheck != null)
            {
                List<PCTerrainGridTile> newTileListForNewObject = new List<PCTerrainGridTile>();
                newTileListForNewObject.AddRange(tileListToCheck);
                return newTileListForNewObject;
            }
            return null;
        }

        /// <summary>
        /// True when the existing structure, taken from the tile if none is given, has exactly the
        /// new archetype's unrotated size and its center tile accepts the new archetype with region
        /// availability checked.
        /// </summary>
        public bool IsBuildingUpgrade(PCTerrainGridTile tile, 
                                      PCStructureInstance existingStructure, 
                                      IVisibleArchetype objectArchetype, 
                                      bool shouldSwapSlotSize, 
                                      bool canFixRotation = false)
        {
            if (existingStructure.SafeIsUnityNull())
            {
                existingStructure = tile.Content.GetStructure();
            }
            // The size comparison uses GetSize() before any rotation swap, so a 2 × 3 structure
            // only matches a 2 × 3 archetype.
            return !existingStructure.SafeIsUnityNull() && existingStructure.SlotsSize == objectArchetype.GetSize() && existingStructure.CenterTile.IsAvailableForNewContent(objectArchetype, shouldSwapSlotSize, canFixRotation, false, false, true);
        }

        /// <summary>
        /// Same idea for deposits: true when a deposit is found and its structure's center tile
        /// accepts the new archetype.
        /// </summary>
        public bool IsOnDeposit(PCTerrainGridTile tile, 
                                PCResourceDepositInstance existingResourceDepositInstance, 
                                IVisibleArchetype objectArchetype, 
                                bool shouldSwapSlotSize, 
                                bool canFixRotation = false)
        {
            if (existingResourceDepositInstance.SafeIsUnityNull())
            {
                existingResourceDepositInstance = tile.Content.GetResource();
            }
            return !existingResourceDepositInstance.SafeIsUnityNull() && existingResourceDepositInstance.GetStructureInstance().CenterTile.IsAvailableForNewContent(objectArchetype, shouldSwapSlotSize, canFixRotation, false, false, true);
        }

        /// <summary>
        /// Central placement check. It gathers the footprint around pos, plus optional margin, into
        /// the shared TEMP_Tiles and returns it through tiles. With checkGround it tests every
        /// tile, handles upgrades, deposits and overridable buildings, limits height steps and
        /// rejects footprints crossing district walls. With updateInteractionTexture it raises
        /// OnUpdateInteractionTextureEvent per tile for previews. Without checkGround it only
        /// collects the footprint.
        /// </summary>
        public bool CheckAreaForObject(out List<PCTerrainGridTile> tiles, 
                                       IVisibleArchetype objectArchetype, 
                                       Vector3 pos, 
                                       bool shouldSwapSlotSize, 
                                       bool canFixRotation, 
                                       int scaleBonus, 
                                       int rotationIndex = 0, 
                                       bool checkGround = false, 
                                       int marginSize = 0, 
                                       bool updateInteractionTexture = false, 
                                       bool haveMaterials = false,
                                       bool ignoreAngleToFlatGround = false, 
                                       bool checkRegionAvailability = false, 
                                       bool isCurrentSelection = false,
                                       PCTerrainGridSelectionStatusCollection selectionStatusCollection = null, 
                                       bool ignoreStructures = false,
                                       bool withWarning = false)
        {
            tiles = null;
            // The tile under the cursor itself, clamped to the grid. Existing content and the wall
            // test refer to this tile.
            PCTerrainGridTile originalTile = GetSafeTileAtPos(pos);
            PCTerrainGridTile fixedTile = originalTile;
            
            // Even sizes are centered on a tile edge, so pos moves half a tile toward +X/+Z to
            // find the center tile the footprint is built around. pos is a copy, so the caller's
            // value does not change.
            Vector2Int slots = GetSlotsSizeForObject(objectArchetype, shouldSwapSlotSize, scaleBonus);
            {
                bool changed = false;
                if (slots.x % 2 == 0)
                {
                    pos.x += 0.5f * UnitsPerTile;
                    changed = true;
                }
                if (slots.y % 2 == 0)
                {
                    pos.z += 0.5f * UnitsPerTile;
                    changed = true;
                }
                if (changed)
                {
                    fixedTile = GetSafeTileAtPos(pos);
                }
            }
            
            if (fixedTile == null)
            {
                return false;
            }

            PCStructureInstance existingStructure = null;
            // While a PCArchTestController instance exists, decorations ignore any existing
            // structure.
            if (!PCArchTestController.Instance.SafeIsUnityNull() && (objectArchetype is IVisibleDecoration))
            {
                existingStructure = null;
            }
            else
            {
                // The structure under the cursor tile is preferred; the center tile's structure is
                // only the fallback.
                existingStructure = originalTile.Content.GetStructure();
                if (existingStructure.SafeIsUnityNull())
                {
                    existingStructure = fixedTile.Content.GetStructure();
                }
            }
            
            // Deposits are looked up the same way: cursor tile first, then center tile.
            PCResourceDepositInstance existingResourceDepositInstance = originalTile.Content.GetResource();
            if (existingResourceDepositInstance.SafeIsUnityNull())
            {
                existingResourceDepositInstance = fixedTile.Content.GetResource();
            }
            
            // Half-open footprint [min, max) with exactly slots tiles. Example: slots 3 → [-1, 2),
            // slots 2 → [-1, 1).
            int minX = -Mathf.FloorToInt((slots.x - 0) / 2f);
            int maxX = +Mathf.FloorToInt((slots.x - 0) / 2f);

            int diffX = -minX + maxX;
            if (diffX > slots.x)
            { 
                maxX--;
            }
            if (diffX < slots.x)
            { 
                maxX++;
            }

            int minY = -Mathf.FloorToInt((slots.y - 0) / 2f);
            int maxY = +Mathf.FloorToInt((slots.y - 0) / 2f);

            int diffY = -minY + maxY;
            if (diffY > slots.y)
            {
                maxY--;
            }
            if (diffY < slots.y)
            {
                maxY++;
            }

            // Keeps the bare footprint, because margin tiles are tested and drawn but never
            // collected or allowed to fail the placement.
            int minXWithoutMargin = minX;
            int maxXWithoutMargin = maxX;
            int minYWithoutMargin = minY;
            int maxYWithoutMargin = maxY;
            // A margin alone makes a single tile count as multi-tile, which turns on the
            // height-step test below.
            bool isMultiTile = slots.x > 1 || slots.y > 1 || marginSize > 0;
            {
                // When previewing the current selection with ground checks and a status
                // collection, any object except roads gets a 10-tile margin, so the surroundings
                // are drawn in the preview as well.
                if (updateInteractionTexture && checkGround && isCurrentSelection && selectionStatusCollection != null)
                {
                    if(objectArchetype is not PCLogisticRoad)
                        marginSize = 10;
                }

                if (marginSize > 0)
                {
                    minX -= marginSize;
                    maxX += marginSize;
                    minY -= marginSize;
                    maxY += marginSize;
                }
            }

            PCTerrainGridTile.ConstructionRequestsReceiversChecker constructionRequestsReceiversChecker = null;
            // Region checking uses the shared checker, set up for this center and these upper
            // bounds.
            if (checkRegionAvailability)
            {
                constructionRequestsReceiversChecker = _ConstructionRequestsReceiversCheckerForAreaChecking;
                constructionRequestsReceiversChecker.Setup(fixedTile, maxX, maxY);
            }

            // Clearing here empties whatever list an earlier call handed out, since it is the same
            // object.
            TEMP_Tiles.Clear();

            bool success = true;
            bool forceSuccess = false;
            bool isBaseToOverride = false;
            bool isMaxHeightDifferenceReached = false;
            List<PCTerrainGridTile> existingObjectTiles = null;
            // Existing content is only analyzed when ground is checked and structures are not
            // ignored.
            if (checkGround && ! ignoreStructures)
            {
                //Get the position and check ground for position

                if (!existingResourceDepositInstance.SafeIsUnityNull() && IsOnDeposit(fixedTile, existingResourceDepositInstance, objectArchetype, shouldSwapSlotSize, canFixRotation))
                {
                    // Building on a deposit is forced only when the footprint is centered on the
                    // deposit's own center and its building is not an auto-collectable deposit
                    // building. The deposit counts as a base to override either way.
                    forceSuccess =  fixedTile == existingResourceDepositInstance.GetStructureInstance().CenterTile && !existingResourceDepositInstance.GetBuildingInstance().Building.IsAutoCollectableDepositBuilding;
                    isBaseToOverride = true;
                    existingObjectTiles = existingResourceDepositInstance.GetStructureInstance().OccupiedTiles;
                }
                else if (!existingStructure.SafeIsUnityNull() && IsBuildingUpgrade(fixedTile, existingStructure, objectArchetype, shouldSwapSlotSize, canFixRotation))
                {
                    // An upgrade of the same size is forced only when centered exactly on the
                    // existing structure.
                    forceSuccess = fixedTile == existingStructure.CenterTile;
                    isBaseToOverride = true;
                    existingObjectTiles = existingStructure.OccupiedTiles;
                }
                else if (!existingStructure.SafeIsUnityNull())
                {
                    // A building whose data marks it destructible by other constructions may be
                    // overridden but does not force success.
                    if (existingStructure.GetStructureContent() is PCBuildingInstance existingBuildingInstance &&
                        existingBuildingInstance.Building.Asset.Data.DestructableByOtherConstructions == true)
                    {
                        isBaseToOverride = true;
                        existingObjectTiles = existingStructure.OccupiedTiles;
                    }
                }

                // Before the game has started, non-constructable buildings, non-constructable
                // roads and deposits always pass the ground check.
                if (!GameManager.IsGameStarted())
                {
                    if (objectArchetype is PCBuilding && 
                        ((PCBuilding)objectArchetype).IsConstructable() == false)
                    {
                        forceSuccess = true;
                    }
                    else if (objectArchetype is PCLogisticRoad && 
                             ((PCLogisticRoad)objectArchetype).Asset.Data.Constructable == false)
                    {
                        forceSuccess = true;
                    }
                    else if (objectArchetype is PCResourceDeposit)
                    {
                        forceSuccess = true;
                    }
                }
            }
            
            List<PCStructureInstance> objectsOnTile = null;

            IBuildableArchetype buildableArchetype = objectArchetype is IBuildableArchetype 
                                                         ? objectArchetype as IBuildableArchetype 
                                                         : null;

            // Single-tile shortcut used with ground and region checks, no preview and an existing
            // structure: only the structure's center tile is judged, and its occupied tiles become
            // the result.
            if (checkGround && checkRegionAvailability && !updateInteractionTexture && !existingStructure.SafeIsUnityNull())
            {
                //We can in this case use only one tile!
                bool tileAvailability = false;
                // Case by case: forced but the center no longer holds that structure → fail;
                // neither forced nor overridable → fail; overridable but not forced → real check
                // on the center. When forced and consistent, availability stays false but
                // forceSuccess still adds the tiles and makes the final result true.
                if (forceSuccess && existingStructure.CenterTile.Content.GetStructure() != existingStructure)
                {
                    tileAvailability = false;
                }
                else if(!forceSuccess && !isBaseToOverride)
                {
                    tileAvailability = false;
                }
                else if (!forceSuccess)
                {
                    tileAvailability = IsTileAvailableForNewContent(existingStructure.CenterTile, objectArchetype,
                        shouldSwapSlotSize,
                        canFixRotation, ignoreAngleToFlatGround, updateInteractionTexture, checkRegionAvailability,
                        isCurrentSelection,
                        null, null, false, withWarning, constructionRequestsReceiversChecker);
                }

                if (tileAvailability == false)
                {
                    success = false;
                }
                if (tileAvailability || forceSuccess)
                {
                    TEMP_Tiles.AddRange(existingStructure.OccupiedTiles);
                }
            }
            else //Standard model
            { 
                // Archetypes with more than one tile group get a water-aware height limit below.
                bool hasMultipleTilesGroups = objectArchetype.HaveTilesGroups() && !objectArchetype.IsSingleTilesGroups();

                // Region-connecting roads skip the height-step test.
                bool isRegionsConnectorMiniBridge = buildableArchetype is PCLogisticRoad road && road.IsRegionsConnector();

                // Inclusive global bounds of the footprint including margin; the height test only
                // compares neighbors inside them.
                int oxTemp = fixedTile.GlobalIndex_X + minX;
                int oyTemp = fixedTile.GlobalIndex_Y + minY;

                int mxTemp = fixedTile.GlobalIndex_X + (maxX - 1);
                int myTemp = fixedTile.GlobalIndex_Y + (maxY - 1);

                // okIndexX and okIndexY become 0-based cell indices inside the bare footprint.
                // Example: slots 3 → x -1, 0, 1 gives 0, 1, 2. okIndexY restarts for each column.
                int okIndexX = 0;
                for (int x = minX; x < maxX; x++)
                {
                    bool okX = (x >= minXWithoutMargin && x < maxXWithoutMargin);
                    if (okX && x > minXWithoutMargin)
                    {
                        okIndexX++;
                    }
                    int okIndexY = 0;
                    for (int y = minY; y < maxY; y++)
                    {
                        bool okY = (y >= minYWithoutMargin && y < maxYWithoutMargin);
                        if (okY && y > minYWithoutMargin)
                        {
                            okIndexY++;
                        }
                        var tileToCheck = GetTile(fixedTile.GlobalIndex_X + x, fixedTile.GlobalIndex_Y + y);
                        // A missing tile fails the placement only when ground is checked;
                        // otherwise it is just skipped.
                        if (tileToCheck == null)
                        {
                            if (checkGround)
                            {
                                success = false;
                            }
                            continue;
                        }
                    
                        // ok marks tiles of the bare footprint; margin tiles are only drawn.
                        bool ok = okX && okY;
                    
                        if (checkGround)
                        {
                            PCTilesDefinitionsGroupInstance groupInstance = GetTilesGroupByIndex(objectArchetype, okIndexX, okIndexY, slots.x, slots.y, rotationIndex);

                            // updateInteractionTexture is passed in the ignoreResourceCenterCheck
                            // position, so previews skip that check. Warnings are only requested
                            // for footprint tiles.
                            bool successFlag = IsTileAvailableForNewContent(tileToCheck, objectArchetype, 
                                                                             shouldSwapSlotSize, canFixRotation,
                                                                             ignoreAngleToFlatGround, updateInteractionTexture,
                                                                             checkRegionAvailability, isCurrentSelection, groupInstance, selectionStatusCollection, ignoreStructures, ok && withWarning, constructionRequestsReceiversChecker);

                            // Height-step test: the largest height difference between this tile
                            // and its four direct neighbors inside a window around the center must
                            // stay within the allowed limit.
                            if (successFlag && isMultiTile && !isRegionsConnectorMiniBridge)
                            {
                                float maxDiff = 0f;
                                // The window's half-size grows with the tile's distance from the
                                // center. Example: a tile at offset (2, 0) compares neighbors
                                // within 2 tiles on X and 1 on Y, clipped to the footprint bounds.
                                int x0 = (x == 0 ? 1 : Math.Abs(x));
                                int y0 = (y == 0 ? 1 : Math.Abs(y));
                                int ox0 = Mathf.Max(oxTemp, fixedTile.GlobalIndex_X - x0);
                                int oy0 = Mathf.Max(oyTemp, fixedTile.GlobalIndex_Y - y0);
                                int mx0 = Mathf.Min(mxTemp, fixedTile.GlobalIndex_X + x0);
                                int my0 = Mathf.Min(myTemp, fixedTile.GlobalIndex_Y + y0);
                                foreach (var neighborTile in tileToCheck.GetHorizontalAndVerticalNeighborTilesWithoutThis())
                                {
                                    if (neighborTile != null)
                                    {
                                        var globalIndexX = neighborTile.GlobalIndex_X;
                                        if (globalIndexX >= ox0 && neighborTile.GlobalIndex_Y >= oy0 
                                            && globalIndexX <= mx0 && neighborTile.GlobalIndex_Y <= my0)
                                        {
                                            // Heights below the deep water level count as that
                                            // level, so depth differences under water do not fail
                                            // the test.
                                            var nD = Mathf.Abs(Mathf.Max(tileToCheck.GameplayHeight, WaterManager.DeepWaterLevel)
                                                               - Mathf.Max(neighborTile.GameplayHeight, WaterManager.DeepWaterLevel));
                                            if (maxDiff < nD)
                                            {
                                                maxDiff = nD;
                                            }
                                        }
                                    }
                                }
                            
                                // The standard limit, or for a multi-group archetype whose group
                                // for this cell contains shallow or deep water, the water distance
                                // limit.
                                float allowedMaxDifference = TerrainGridManager.MaxHeightDifferenceAllowingToConstruction;
                                {
                                    if (hasMultipleTilesGroups && groupInstance)
                                    {
                                        if (groupInstance.ContainsAnyTileOfType(PCDataTilesTuple.EType.ShallowWater)
                                            || groupInstance.ContainsAnyTileOfType(PCDataTilesTuple.EType.DeepWater))
                                        {
                                            allowedMaxDifference = TerrainGridManager.MaxDistanceToWaterAllowingToConstruction;
                                        }
                                    }
                                }

                                if (maxDiff > allowedMaxDifference)
                                {
                                    successFlag = false;
                                    // Remembered only for footprint tiles, to show one warning
                                    // after the loop.
                                    if (ok)
                                    {
                                        isMaxHeightDifferenceReached = true;
                                    }
                                }
                            }

                            // The preview flag: passes, or is forced and belongs to the object
                            // being replaced. && binds tighter than ||, and isBaseToOverride false
                            // short-circuits before existingObjectTiles, which may be null, is
                            // used.
                            bool okFlag = successFlag || forceSuccess &&  isBaseToOverride && existingObjectTiles.Contains(tileToCheck);

                            // In a forced placement, a passing tile that holds neither the
                            // existing structure nor the deposit is rejected, with a wrong-tile
                            // warning for footprint tiles.
                            if (forceSuccess && successFlag)
                            {
                                if (existingStructure.SafeIsUnityNull() || tileToCheck.Content.GetStructure() != existingStructure)
                                {
                                    if (existingResourceDepositInstance.SafeIsUnityNull() || tileToCheck.Content.GetResource() != existingResourceDepositInstance)
                                    {
                                        if (ok && withWarning)
                                        {
                                            PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_WrongTile, PCTerrainGridSelectionStatus.StatusType.Other, false);
                                        }
                                        successFlag = false;
                                    }
                                }
                            }
                            
                            // Any failing footprint tile fails the whole placement, yet it is
                            // still collected when the placement is forced.
                            if (ok)
                            {
                                if (!successFlag)
                                {
                                    success = false;
                                }
                                if (successFlag || forceSuccess)
                                {
                                    TEMP_Tiles.Add(tileToCheck);
                                }
                            }
                            // Raised for every existing tile in the scan, margin included, with
                            // okFlag as the verdict and ok telling footprint from margin.
                            if (updateInteractionTexture)
                            {
                                OnUpdateInteractionTextureEvent?.Invoke(tileToCheck, okFlag, haveMaterials, ok);
                            }
                        }
                        else if (ok)
                        {
                            TEMP_Tiles.Add(tileToCheck);
                        }
                    }
                }
            }
            
            // The height warning is only shown together with region checking.
            if (withWarning && updateInteractionTexture)
            {
                if(checkRegionAvailability && isMaxHeightDifferenceReached)
                {
                    PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_WrongTile, PCTerrainGridSelectionStatus.StatusType.Other, false);
                }
            }

            // District wall test: any collected tile, other than the cursor tile, that has a
            // cluster wall with both sides inside the footprint and lies in a different cluster
            // than the cursor tile fails the placement.
            bool isSomeWall = false;
            if (checkGround)
            {
                PCCluster centerCluster = null;

                // Cached local function, so the cursor tile's cluster is looked up at most once
                // per call.
                PCCluster GetCenterCluster()
                {
                    if (centerCluster == null)
                    {
                        centerCluster = ClusterManager.GetClusterWithTileInRange(originalTile);
                    }
                    return centerCluster;
                }

                foreach (var tile in TEMP_Tiles)
                {
                    if(tile == originalTile)
                        continue;
                    
                    // break below leaves only this tile's wall loop, so every collected tile is
                    // still tested and marked.
                    foreach (var wall in tile.ClusterWalls)
                    {
                        if (TEMP_Tiles.Contains(wall.LeftOrBottomTile) && TEMP_Tiles.Contains(wall.RightOrTopTile))
                        {
                            var clusterOnTile = ClusterManager.GetClusterWithTileInRange(tile);

                            var centerClusterCheck = GetCenterCluster();
                            if (clusterOnTile != centerClusterCheck)
                            {
                                isSomeWall = true;
                                success = false;
                                if (updateInteractionTexture)
                                {
                                    OnUpdateInteractionTextureEvent?.Invoke(tile, false, haveMaterials, true);
                                }
                                break;
                            }
                        }
                    }
                }
            }

            if (updateInteractionTexture)
            {
                if (isSomeWall)
                {
                    PCScreenInfo.RequestMessageWithIdOrAddToCollection(selectionStatusCollection, LocalizationStaticKeys.NOTIFICATIONS_ScreenInfo_CrossingDistrictsBorders, PCTerrainGridSelectionStatus.StatusType.Other, false);
                }
                if (!objectsOnTile.IsNullOrEmpty())
                {
                    foreach (var tile in objectsOnTile)
                    {
                        UpdateInteractionTextureByStructure(tile, false, false);
                    }
                }
            }

            // The shared buffer itself is handed out; it stays valid only until the next call.
            tiles = TEMP_Tiles;

            // only true if all the tiles concerned can be use by the new object
            return success || forceSuccess;
        }

        /* Update the tile visual representation considering input result and externally provided collections of tiles */
        public void UpdateInteractionTextureByStructure(PCStructureInstance strInst, bool can, bool haveMaterials)
        {
            // Unity's bool conversion skips null or destroyed instances. Every occupied tile is
            // reported as a footprint tile with the given verdict.
            if (strInst)
            {
                for (int i = 0; i < strInst.OccupiedTiles.Count; i++)
                {
                    OnUpdateInteractionTextureEvent?.Invoke(strInst.OccupiedTiles[i], can, haveMaterials, true);
                }
            }
        }

        /* Update the tile visual representation considering input result and tiles list */
        public void UpdateInteractionTextureByTiles(List<PCTerrainGridTile> tiles, bool can, bool haveMaterials)
        {
            // Reports each listed tile as a footprint tile with the same verdict.
            for (int i = 0; i < tiles.Count; i++)
            {
                OnUpdateInteractionTextureEvent?.Invoke(tiles[i], can, haveMaterials, true);
            }
        }

        /// <summary>
        /// Uses the grid's own tile size for the overload below.
        /// </summary>
        public void GetFixedCursorPositionByObjectSize(Vector3 centerPosition, Vector2Int slots, out Vector3 clampedPositionToWorld, out Vector3 safePos, out Vector2 scaledSlots)
        {
            GetFixedCursorPositionByObjectSize(centerPosition, slots, (float)UnitsPerTile, UnitsPerTile * 0.5f, out clampedPositionToWorld, out safePos, out scaledSlots);
        }

        /// <summary>
        /// Clamps an object's center so its whole footprint stays on the grid, and derives the
        /// lookup position used for even sizes.
        /// </summary>
        public void GetFixedCursorPositionByObjectSize(Vector3 centerPosition, Vector2Int slots, float unitsPerTileScale, float halfUnitsPerTileScale, out Vector3 clampedPositionToWorld, out Vector3 safePos, out Vector2 scaledSlots)
        {
            clampedPositionToWorld = centerPosition;
            scaledSlots = new Vector2(slots.x * unitsPerTileScale, slots.y * unitsPerTileScale);
            float halfScaleX = 0.5f * scaledSlots.x;
            float halfScaleZ = 0.5f * scaledSlots.y;
            // Example: 4 units per tile, 3 slots → width 12, half 6; bounds -256..255 clamp X to
            // -1024 + 6 = -1018 … 1024 - 6 = 1018.
            clampedPositionToWorld.x = Mathf.Clamp(centerPosition.x, GetMinTileIndexX * unitsPerTileScale + halfScaleX, (GetMaxTileIndexX + 1) * unitsPerTileScale - halfScaleX);
            clampedPositionToWorld.z = Mathf.Clamp(centerPosition.z, GetMinTileIndexY * unitsPerTileScale + halfScaleZ, (GetMaxTileIndexY + 1) * unitsPerTileScale - halfScaleZ);
            safePos = centerPosition;
            // The same half-tile shift toward +X/+Z as the tile lookups use for even sizes; Y is
            // left as given.
            if (slots.x % 2 == 0)
            {
                safePos.x += halfUnitsPerTileScale;
            }
            if (slots.y % 2 == 0)
            {
                safePos.z += halfUnitsPerTileScale;
            }
        }

        /// <summary>
        /// Always asks for the list, so tiles is a new list whenever both corner tiles are given.
        /// </summary>
        public bool GetAreaTiles(out List<PCTerrainGridTile> tiles, 
                                 PCTerrainGridTile startTile, PCTerrainGridTile endTile,
                                 int circleRange,
                                 bool updateInteractionTexture = false, 
                                 bool activeEditing = false, 
                                 bool selectedArea = false, 
                                 bool highlightedArea = false,
                                 bool asUnavailable = false,
                                 bool checkIsAvailableRegion = false,
                                 PCTerrainGridTile excludeStartTile = null,
                                 PCTerrainGridTile excludeEndTile = null)
        {
            return GetOrMarkAreaTiles(out tiles, startTile, endTile, circleRange, updateInteractionTexture, activeEditing, selectedArea, highlightedArea, asUnavailable, checkIsAvailableRegion, excludeStartTile, excludeEndTile, true);
        }

        public void MarkAreaTiles(PCTerrainGridTile startTile, PCTerrainGridTile endTile,
                                 int circleRange, bool activeEditing, bool selectedArea = false, bool highlightedArea = false,
                                 bool asUnavailable = false,
                                 bool checkIsAvailableRegion = false,
                                 PCTerrainGridTile excludeStartTile = null,
                                 PCTerrainGridTile excludeEndTile = null)
        {
        }

        /// <summary>
        /// Walks the rectangle between two tiles, grown by circleRange with rounded corners, minus
        /// an optional excluded rectangle. It can return the tiles, paint them into the selection
        /// texture, or both. It returns false only when a corner tile is null.
        /// </summary>
        private bool GetOrMarkAreaTiles(out List<PCTerrainGridTile> tiles,
                                       PCTerrainGridTile startTile, PCTerrainGridTile endTile,
                                       int circleRange, 
                                       bool updateInteractionTexture,
                                       bool activeEditing,
                                       bool selectedArea,
                                       bool highlightedArea,
                                       bool asUnavailable,
                                       bool checkIsAvailableRegion,
                                       PCTerrainGridTile excludeStartTile,
                                       PCTerrainGridTile excludeEndTile,
                                       bool returnList)
        {
            tiles = null;
            if (startTile == null || endTile == null)
            {
                return false;
            }

            // The list is only created when requested, so with returnList false tiles stays null.
            if (returnList)
            {
                tiles = new List<PCTerrainGridTile>();
            }

            PCTerrainGridTile xInf = startTile;
            PCTerrainGridTile xSup = endTile;

            bool hlDiff = startTile.GlobalIndex_X > endTile.GlobalIndex_X;
            bool hldDiff = startTile.GlobalIndex_Y > endTile.GlobalIndex_Y;

            // Puts the corners in order, so dragging in any direction gives the same rectangle.
            if (hlDiff || hldDiff)
            {
                xInf = GetTile(Mathf.Min(startTile.GlobalIndex_X, endTile.GlobalIndex_X), Mathf.Min(startTile.GlobalIndex_Y, endTile.GlobalIndex_Y));
                xSup = GetTile(Mathf.Max(startTile.GlobalIndex_X, endTile.GlobalIndex_X), Mathf.Max(startTile.GlobalIndex_Y, endTile.GlobalIndex_Y));
            }
            

            // Inclusive bounds grown by circleRange on all sides; GetTile below skips indices
            // outside the grid.
            int minX = xInf.GlobalIndex_X - circleRange;
            int minY = xInf.GlobalIndex_Y - circleRange;
            int maxX = xSup.GlobalIndex_X + circleRange;
            int maxY = xSup.GlobalIndex_Y + circleRange;

            // The exclusion applies only when both of its corners are given, and it is inclusive
            // on all sides.
            bool excludeRect = excludeStartTile != null && excludeEndTile != null;
            int excMinX = 0;
            int excMinY = 0;
            int excMaxX = 0;
            int excMaxY = 0;

            if (excludeRect)
            {
                excMinX = Mathf.Min(excludeStartTile.GlobalIndex_X, excludeEndTile.GlobalIndex_X);
                excMinY = Mathf.Min(excludeStartTile.GlobalIndex_Y, excludeEndTile.GlobalIndex_Y);
                excMaxX = Mathf.Max(excludeStartTile.GlobalIndex_X, excludeEndTile.GlobalIndex_X);
                excMaxY = Mathf.Max(excludeStartTile.GlobalIndex_Y, excludeEndTile.GlobalIndex_Y);
            }

            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    var currentTile = GetTile(x, y);
                    if (currentTile != null)
                    {
                        if (excludeRect)
                        {
                            if(x >= excMinX && x <= excMaxX && y >= excMinY && y <= excMaxY)
                            {
                                continue;
                            }
                        }
                        // Rounding happens only in the four corner regions; tiles beside the edges
                        // are always kept.
                        if (circleRange > 0)
                        {

                            var xDistToMinX = xInf.GlobalIndex_X - x;
                            var yDistToMinY = xInf.GlobalIndex_Y - y;
                            // Each alternative recomputes both distances for one corner
                            // (bottom-left, top-right, top-left, bottom-right). Short-circuiting
                            // stops at the first match, so the values reflect that corner.
                            if (xDistToMinX > 0 && yDistToMinY > 0 || (xDistToMinX = x - xSup.GlobalIndex_X) > 0 && (yDistToMinY = y - xSup.GlobalIndex_Y) > 0 
                                                                   || (xDistToMinX = xInf.GlobalIndex_X - x) > 0 && (yDistToMinY = y - xSup.GlobalIndex_Y) > 0 
                                                                   || (xDistToMinX = x - xSup.GlobalIndex_X) > 0 && (yDistToMinY = xInf.GlobalIndex_Y - y) > 0)
                            {
                                // Corner tiles farther than circleRange + 0.5 are dropped.
                                // Example: circleRange 3 allows a squared distance of 12.25, so
                                // offset (2, 2) → 8 is kept and (3, 2) → 13 is dropped.
                                float maxDistFromRect = circleRange + 0.5f;
                                if (xDistToMinX * xDistToMinX + yDistToMinY * yDistToMinY > maxDistFromRect * maxDistFromRect)
                                {
                                    continue;
                                }
                            }
                        }
                        if (returnList)
                        {
                            tiles.Add(currentTile);
                        }

                        if (updateInteractionTexture)
                        {
                            PCTerrainGridSectionController parentSection = currentTile.ParentSection;

                            Color oldInteractionTexturePixelColor = currentTile.LastInteractionTexturePixelColor;
                            Color newInteractionTexturePixelColor = oldInteractionTexturePixelColor;

                            // asUnavailable marks everything unavailable; otherwise, when asked,
                            // tiles outside an available region are marked too.
                            bool unavailable = asUnavailable;
                            if (checkIsAvailableRegion && !unavailable)
                            {
                                if (!currentTile.IsOnAvailableRegion())
                                {
                                    unavailable = true;
                                }
                            }
                            // Color precedence: selected and available, then highlighted, then
                            // unavailable, then active editing, then plain available.
                            if (selectedArea && !unavailable)
                            {
                                if (activeEditing)
                                {
                                    newInteractionTexturePixelColor = TerrainGridManager.DepositsViewAvailableTileButCollideWithNewToSet.GetColorForShader();
                                }
                                else
                                {
                                    newInteractionTexturePixelColor = TerrainGridManager.DepositsViewAvailableAndSelectedTile.GetColorForShader();
                                }

                            }
                            else if (highlightedArea)
                            {
                                if (unavailable)
                                {
                                    newInteractionTexturePixelColor = TerrainGridManager.DepositsViewUnavailableAndHighlightedTile.GetColorForShader();
                                }
                                else
                                {
                                    newInteractionTexturePixelColor = TerrainGridManager.DepositsViewAvailableAndHighlightedTile.GetColorForShader();
                                }

                            }
                            else if (unavailable)
                            {
                                // Reaching here with selectedArea set means the tile is selected
                                // but unavailable and not highlighted.
                                if (selectedArea)
                                {
                                    newInteractionTexturePixelColor = TerrainGridManager.DepositsViewUnavailableAndSelectedTile.GetColorForShader();
                                }
                                else
                                {
                                    newInteractionTexturePixelColor = TerrainGridManager.DepositsViewUnavailableTile.GetColorForShader();
                                }
                            }
                            else if (activeEditing)
                            {
                                newInteractionTexturePixelColor = TerrainGridManager.DepositsViewAvailableAndSelectedTile.GetColorForShader();
                            }
                            else
                            {
                                newInteractionTexturePixelColor = TerrainGridManager.DepositsViewAvailableTile.GetColorForShader();
                            }

                            // Only a real color change touches the section. The section is
                            // notified before and after, the tile records its color, alpha flag,
                            // frame and selection-area mark, and is queued for the selection
                            // texture.
                            if (oldInteractionTexturePixelColor.a != newInteractionTexturePixelColor.a
                                || oldInteractionTexturePixelColor.r != newInteractionTexturePixelColor.r
                                || oldInteractionTexturePixelColor.g != newInteractionTexturePixelColor.g
                                || oldInteractionTexturePixelColor.b != newInteractionTexturePixelColor.b)
                            {
                                parentSection.OnInteractionTextureWillBeChanged();
                                currentTile.LastInteractionTexturePixelColor = newInteractionTexturePixelColor;
                                currentTile.LastInteractionTexturePixelColorAlphaIsZero = newInteractionTexturePixelColor.a.IsAlmostZero();
                                currentTile.LastInteractionTextureUpdatedAtFrame = Time.frameCount;
                                currentTile.HighlightedByEditingMode = PCTerrainGridTile.EHighlightByEditingModeType.InSelectionArea;
                                parentSection.OnInteractionTextureChanged();
                                parentSection.InteractionTexturePixelsForSelection.Add(currentTile);
                            }

                            // Set for every visited tile, changed or not, so a section still shown
                            // in the area does not clear its selection pixels.
                            parentSection.InteractionTextureForSelectionReadyToClear = false;
                        }
                    }
                }
            }

            // True even when no tile was found in range.
            return true;
        }
        #endregion

        #region Query: Get heights

        /// <summary>
        /// Samples ground heights on a grid around position and returns their average, pushed
        /// toward the highest or lowest sample by heightAlignPan and blended with the center sample
        /// by weight. normal is the averaged sample normal.
        /// </summary>
        public float GetSmoothedTerrainHeightAndNormalAtPosition(Vector3 position, Vector2Int horizontalSmoothTilesRange, Vector2Int verticalSmoothTilesRange, out Vector3 normal, float weight = 1, float heightAlignPan = 0.5f, int steps = 1, bool ignoreRoofTops = false)
        {
            // A weight of zero or less skips sampling and returns the single raycast at position.
            if (weight <= 0)
            {
                return GetTerrainHeightAndNormalAtPosition(position, out normal, ignoreRoofTops);
            }

            // maxHeight ends as the lowest sample and minHeight as the highest; minHeight starts
            // at 0, so when all samples are negative it stays 0.
            float maxHeight = float.MaxValue;
            float minHeight = 0;
            float averageHeight = 0;
            normal = Vector3.zero;
            float centerHeight = averageHeight;
            Vector3 centerNormal = normal;

            float scaleModifierTmp = UnitsPerTile;
            float stepModifierTmp = scaleModifierTmp;
            int positionsCount = 0;

            // Steps subdivide each tile. Example: range (1, 1), steps 2, 4 units per tile →
            // offsets -2..2 at 2 units, 5 × 5 = 25 samples over the same ±4 units.
            if (steps > 1)
            {
                verticalSmoothTilesRange *= steps;
                horizontalSmoothTilesRange *= steps;
                stepModifierTmp = scaleModifierTmp / steps;
            }

            for (int i = -verticalSmoothTilesRange.x; i <= verticalSmoothTilesRange.y; i++)
            {
                for (int j = -horizontalSmoothTilesRange.x; j <= horizontalSmoothTilesRange.y; j++)
                {
                    Vector3 checkedPosition = position + new Vector3(stepModifierTmp * j, 0, stepModifierTmp * i);
                    float thisHeight = GetTerrainHeightAndNormalAtPosition(checkedPosition, out Vector3 thisNormal, ignoreRoofTops);
                    // The sample at offset (0, 0) is kept for the weight blend.
                    if (j == 0 && i == 0)
                    {
                        centerHeight = thisHeight;
                        centerNormal = thisNormal;
                    }
                    if (maxHeight > thisHeight)
                    {
                        maxHeight = thisHeight;
                    }
                    if (minHeight < thisHeight)
                    {
                        minHeight = thisHeight;
                    }
                    averageHeight += thisHeight;
                    normal += thisNormal;
                    positionsCount++;
                }
            }

            // No samples happen when a range's negative side outweighs its positive side, e.g.
            // (-2, 1); then the plain height is returned.
            if (positionsCount == 0)
            {
                return GetTerrainHeightAndNormalAtPosition(position, out normal, ignoreRoofTops);
            }

            averageHeight /= positionsCount;
            normal /= positionsCount;
            normal.Normalize();

            // Example: samples 2, 4, 6, average 4: pan 1 gives 6, pan 0 gives 2, pan 0.75 gives
            // lerp(4, 6, 0.5) = 5, pan 0.5 keeps 4.
            heightAlignPan = Mathf.Clamp(heightAlignPan, 0, 1);
            if (heightAlignPan > 0.5f)
            {
                averageHeight = Mathf.Lerp(averageHeight, minHeight, (heightAlignPan - 0.5f) * 2f);
            }
            else if (heightAlignPan < 0.5f)
            {
                averageHeight = Mathf.Lerp(averageHeight, maxHeight, (0.5f - heightAlignPan) * 2f);
            }

            // Example: center 3, smoothed 5, weight 0.5 gives 4, and the normal is blended the
            // same way.
            if (weight < 1)
            {
                averageHeight = Mathf.Lerp(centerHeight, averageHeight, weight);
                normal = Vector3.Lerp(centerNormal, normal, weight).normalized;
            }

            return averageHeight;
        }

        /// <summary>
        /// Same raycast as below with the normal discarded.
        /// </summary>
        public float GetTerrainHeightAtPosition(Vector3 position, bool ignoreRoofTops = false)
        {
            return GetTerrainHeightAndNormalAtPosition(position, out Vector3 tmpNormal, ignoreRoofTops);
        }

        /// <summary>
        /// Height of the first ground hit below position; on a miss it returns position.y with an
        /// upward normal.
        /// </summary>
        public float GetTerrainHeightAndNormalAtPosition(Vector3 position, out Vector3 normal, bool ignoreRoofTops = false)
        {
            normal = Vector3.up;
            if (GetTerrainRaycastHit(position, out RaycastHit hitInfo, ignoreRoofTops))
            {
                normal = hitInfo.normal;
                return hitInfo.point.y;
            }
            
            return position.y;
        }

        /// <summary>
        /// Casts straight down from a fixed height, so position.y plays no part. ignoreRoofTops
        /// selects GroundMask, otherwise PlayableGroundMask is used.
        /// </summary>
        public bool GetTerrainRaycastHit(Vector3 position, out RaycastHit hit, bool ignoreRoofTops = false)
        {
            Vector3 pos = position;
            pos.y = TerrainGridManager.DefaultRaycastHeight;

            if (Physics.Raycast(new Ray(pos, Vector3.down), out hit, TerrainGridManager.DefaultRaycastDistance, ignoreRoofTops ? TerrainGridManager.GroundMask.value : TerrainGridManager.PlayableGroundMask.value))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the highest roof height when all nine samples in a 3 × 3 pattern around the
        /// center of the tile under position hit the roof-top layer, are flat enough and lie within
        /// the allowed height spread; otherwise -1. With onlyForTransform, a hit on anything except
        /// it or its direct children returns -1 at once.
        /// </summary>
        public float IsPlayableRoofTopAtPosition(Vector3 position, Transform onlyForTransform = null)
        {
            float result = -1;

            int goodNormalBuildingSteps = 0;
            float roofHeightMax = float.MinValue;
            float roofHeightMin = float.MaxValue;

            // Tile indices of the tile containing position; the samples are taken around that
            // tile's center.
            float offsetX = Mathf.FloorToInt(position.x / UnitsPerTile);
            float offsetZ = Mathf.FloorToInt(position.z / UnitsPerTile);

            int maxSteps = 9;
            
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    bool lineOk = false;

                    // Example: if the sample spread were 0.3 with 4 units per tile and tile index
                    // 2, the X samples are at (2.5 ± 0.3) × 4 = 8.8, 10 and 11.2.
                    Vector3 checkedPosition = new Vector3((0.5f + (TerrainGridManager.DefaultRaycastTileSampleSpread * i) + offsetX) * UnitsPerTile, TerrainGridManager.DefaultRaycastHeight, (0.5f + (TerrainGridManager.DefaultRaycastTileSampleSpread * j) + offsetZ) * UnitsPerTile);
                    if (Physics.Raycast(new Ray(checkedPosition, Vector3.down), out RaycastHit hitInfo, TerrainGridManager.DefaultRaycastDistance, TerrainGridManager.PlayableGroundMask.value))
                    {
                        var tr = hitInfo.transform;
                        // A hit on another object rejects the whole position.
                        if (onlyForTransform != null && tr != onlyForTransform && tr.parent != onlyForTransform)
                        {
                            return -1;
                        }
                        // Hits on other layers add nothing, so such a sample can never count
                        // toward the nine needed.
                        if (tr.gameObject.layer == TerrainGridManager.RoofTopLayerIndex)
                        {
                            float currentRoofHeight = hitInfo.point.y;
                            if (currentRoofHeight > result)
                            {
                                result = currentRoofHeight;
                            }

                            // Only samples whose slope from vertical is under the construction
                            // angle limit count as good.
                            if (Vector3.Angle(Vector3.up, hitInfo.normal) < TerrainGridManager.MaxGroundsAngleAllowingConstruction)
                            {
                                lineOk = true;
                                goodNormalBuildingSteps++;
                            }

                            if (currentRoofHeight > roofHeightMax)
                            {
                                roofHeightMax = currentRoofHeight;
                            }
                            if (currentRoofHeight < roofHeightMin)
                            {
                                roofHeightMin = currentRoofHeight;
                            }
                        }
                    }

                    // After the first good sample, a bad sample or a spread above the walking
                    // limit ends both loops through i = 2 and break.
                    if (goodNormalBuildingSteps > 0)
                    {
                        if (roofHeightMax - roofHeightMin > TerrainGridManager.MaxHeightDifferenceAllowingWorkersWalk)
                        {
                            lineOk = false;
                        }

                        if (!lineOk)
                        {
                            i = 2;
                            break;
                        }
                    }
                }
            }

            // All nine samples must be good; one bad sample anywhere means -1.
            if (goodNormalBuildingSteps >= maxSteps)
            {
                return result;
            }

            return -1;
        }

        /// <summary>
        /// Fills an arraySize × arraySize grid of neighbor data around position, reusing the array
        /// when its first dimension already matches. Returns true when any cell holds a structure,
        /// object or good platform blueprint.
        /// </summary>
        public bool GetNeighborsAtPosition(Vector3 position, int arraySize, bool objectsRatherStructures, ref PC.WorldView.RuntimeNieghborData[,] nieghbors, bool platformLevel, bool ignoreCenter = true, bool ignoreDiagonal = true, int size = 1)
        {
            bool result = true;

            // result tells whether the old array is reused; in that case each cell is cleared
            // instead of recreated.
            if (nieghbors == null || nieghbors.GetLength(0) != arraySize)
            {
                nieghbors = new PC.WorldView.RuntimeNieghborData[arraySize, arraySize];
                result = false;
            }

            PC.WorldView.RuntimeNieghborData data;
            bool hasValidNeighbour = false;

            // Cells filled per side. Example: arraySize 3 → 1, so a 3 × 3 block; arraySize 4 →
            // floor(1.5005) = 1, so only 3 × 3 of its 4 × 4 cells are written.
            int halfLength = Mathf.FloorToInt((arraySize - 0.999f) / 2f);
            int sizeBase = TerrainGridManager.UnitsPerTile;
            // Spacing between cells. Example: size 1 → one tile, 4 units when UnitsPerTile is 4;
            // size 2 → 6 units.
            float halfSize = 0.5f * (size + 1) * (sizeBase);

            for (int j = -halfLength; j <= halfLength; j++)
            {
                for (int i = -halfLength; i <= halfLength; i++)
                {
                    // Only cleared entries are reused; the else branch is taken when the array was
                    // just created.
                    if (result)
                    {
                        data = nieghbors[i + halfLength, j + halfLength];
                        data.Clear();
                    }
                    else
                    {
                        data = new PC.WorldView.RuntimeNieghborData();
                        nieghbors[i + halfLength, j + halfLength] = data;
                    }

                    Vector3 currentPosition = new Vector3(position.x + (i * halfSize), position.y, position.z + (j * halfSize));
                    data.Position = currentPosition;

                    // Object mode uses a physics hit and records the hit object's own position
                    // instead of the cell's position.
                    if (objectsRatherStructures)
                    {
                        var go = GetPlayableObjectAtPosition(currentPosition, platformLevel);
                        if (go != null)
                        {
                            hasValidNeighbour = true;
                            data.UnityGameObject = go;
                            data.Position = go.transform.position;
                        }
                    }
                    else
                    {
                        var tile = GetTileAtPos(currentPosition);
                        if (PCTerrainGridTile.Exist(tile))
                        {
                            data.Tile = tile;
                            if (platformLevel)
                            {
                                // At platform level an existing platform supplies its structure,
                                // while a good blueprint only counts as present without one.
                                if (tile.CheckExistPlatformInAnyCondition_AtCurrentFrame())
                                {
                                    tile.TryGetPlatformStructure(out var structureInstance);
                                    hasValidNeighbour = true;
                                    data.StructureInstance = structureInstance;
                                    data.Position = structureInstance.VisualPosition;
                                }
                                else if (tile.CheckIsGoodPlatformBlueprint_AtCurrentFrame())
                                {
                                    hasValidNeighbour = true;
                                }
                            }
                            else
                            {
                                if (tile.TryGetStructure(out var structureInstance))
                                {
                                    hasValidNeighbour = true;
                                    data.StructureInstance = structureInstance;
                                    data.Position = structureInstance.VisualPosition;
                                }
                            }
                        }
                    }
                }
            }

            return hasValidNeighbour;
        }


        public GameObject GetPlayableObjectAtPosition(Vector3 pos, bool platformLevel)
        {
            pos.y = TerrainGridManager.DefaultRaycastHeight;

            Ray ray = new Ray(pos, Vector3.down);
            if (platformLevel)
            {
                // At platform level only hits on layer indices above 16 are accepted; otherwise
                // the playable-objects mask decides alone.
                if (Physics.Raycast(ray, out RaycastHit hitInfo, TerrainGridManager.DefaultRaycastDistance, TerrainGridManager.PlayableGroundMask.value) && hitInfo.transform.gameObject.layer > 16)
                {
                    return hitInfo.transform.gameObject;
                }
            }
            else if (Physics.Raycast(ray, out RaycastHit hitInfo, TerrainGridManager.DefaultRaycastDistance, TerrainGridManager.PlayableObjectsMask.value))
            {
                return hitInfo.transform.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Picks the base height for a new object. It takes the highest nonzero gameplay height
        /// under the footprint, keeps it at least the average minus the foundation depth, then
        /// applies the water, bridge, roof and floating rules.
        /// </summary>
        public float GetNewTerrainHeightForNewObject(IVisibleArchetype objectArchetype, Vector3 pos, bool shouldSwapSlotSize, PCTerrainGridTile tileUnder, int scaleBonus, int rotationIndex)
        {
            List<PCTerrainGridTile> tilesToCheck = null;
            float resultingHeight = 0;
            int instanceCount = 0;
            float averageHeight = 0;
            float averageHardMaterialHeight = 0f;
            int hardMaterialCount = 0;
            PCLogisticRoad roadArchetype = null;
            int margin = 0;
            // Roads are detected through the structure type; their archetype is used for the
            // bridge and platform rules below.
            if (objectArchetype.GetVisibleObjectType() == EVisibleObjectType.Structure && ((IBuildableArchetype)objectArchetype).GetStructureType() == EStructureType.Road)
            {
                roadArchetype = objectArchetype as PCLogisticRoad;
                margin = 0;
            }
            // The area check runs without a ground test, so it collects the footprint as long as a
            // center tile is found.
            if (CheckAreaForObject(out tilesToCheck, objectArchetype, pos, shouldSwapSlotSize, false, scaleBonus, rotationIndex, false, margin) && tilesToCheck != null)
            {
                foreach (var tile in tilesToCheck)
                {
                    if (tile != null)
                    {
                        float maxTileHeight = tile.GameplayHeight;
                        // Tiles whose gameplay height is exactly 0 are left out of the max and
                        // both averages.
                        if (maxTileHeight != 0)
                        {
                            // Shallow water, unavailable ground, hard materials, platforms and
                            // roads form a second average of heights that must be kept.
                            if (tile.DefinitionAsset.Data.Type == PCDataTilesTuple.EType.ShallowWater || tile.DefinitionAsset.Data.Type == PCDataTilesTuple.EType.UnavailableGround || tile.DefinitionAsset.IsHardMaterial || tile.Content.IsSomePlatformStructure() || (tile.Content.IsSomeStructure() && tile.Content.GetStructure().GetStructureType() == EStructureType.Road))
                            {
                                averageHardMaterialHeight += maxTileHeight;
                                hardMaterialCount++;
                            }
                            // 0 stands for "no value yet", so the first nonzero height is always
                            // taken before the max comparison.
                            if (resultingHeight == 0 || maxTileHeight > resultingHeight)
                            {
                                resultingHeight = maxTileHeight;
                            }
                            instanceCount++;
                            averageHeight += maxTileHeight;
                        }
                    }
                }
            }

            // No usable height: platform roads sit at shallow water plus the bridge height,
            // anything else keeps the position's Y.
            if (resultingHeight == 0)
            {
                if (roadArchetype && roadArchetype.IsPlatform())
                {
                    resultingHeight = WaterManager.ShallowWaterLevel + TerrainGridManager.BridgeHeightAboveWater;
                }
                else
                {
                    resultingHeight = pos.y;
                }
            }
            else if (instanceCount > 0)
            {
                // Example: heights 3, 5 and 10 with foundation depth 2 give max 10 and average 6,
                // so 10 ≥ 4 stays.
                averageHeight /= instanceCount;
                if (resultingHeight < averageHeight - TerrainGridManager.DepthOfStructureFoundation)
                {
                    resultingHeight = averageHeight - TerrainGridManager.DepthOfStructureFoundation;
                }
            }
            // The hard-material average sets the same lower limit, using only those tiles.
            if (hardMaterialCount > 0)
            {
                averageHardMaterialHeight /= hardMaterialCount;
                if (resultingHeight < averageHardMaterialHeight - TerrainGridManager.DepthOfStructureFoundation)
                {
                    resultingHeight = averageHardMaterialHeight - TerrainGridManager.DepthOfStructureFoundation;
                }
            }

            // Bridges and platforms are kept at least the bridge height above shallow water, or
            // raised to the deep-water bridge height when they lie between the two.
            if (roadArchetype && (roadArchetype.IsBridge() || roadArchetype.IsPlatform()))
            {
                if (resultingHeight <= WaterManager.ShallowWaterLevel + TerrainGridManager.BridgeHeightAboveWater)
                {
                    resultingHeight = WaterManager.ShallowWaterLevel + TerrainGridManager.BridgeHeightAboveWater;
                }
                else if(resultingHeight <= WaterManager.DeepWaterLevel + TerrainGridManager.BridgeHeightAboveWater)
                {
                    resultingHeight = WaterManager.DeepWaterLevel + TerrainGridManager.BridgeHeightAboveWater;
                }
            }
            else if (resultingHeight <= WaterManager.DeepWaterLevel && !objectArchetype.TilesGroups.Exists(TilesGroupsContainsDeepWater))
            {
                // Objects with no tile group containing deep water are raised to the deep water
                // level.
                resultingHeight = WaterManager.DeepWaterLevel;
            }
            
            // A bridge over a building-wall or roof-top tile keeps only half of its height above
            // the shallow water bridge height. Example: that height 2 and result 10 give 10 - 4 =
            // 6.
            if (tileUnder != null)
            {
                var roadLogisticArchetype = objectArchetype as PCLogisticRoad;
                
                if (roadLogisticArchetype != null && roadLogisticArchetype.IsBridge())
                {
                    if (tileUnder.DefinitionAsset == TilesDefinitionsManager.GetState().BuildingWallTileDefinition.Asset 
                        || tileUnder.DefinitionAsset == PCTilesDefinitionsManager.RoofTopTileDefinitionAsset)
                    {
                        if (resultingHeight > WaterManager.ShallowWaterLevel + TerrainGridManager.BridgeHeightAboveWater)
                        {
                            resultingHeight -= (resultingHeight - (WaterManager.ShallowWaterLevel + TerrainGridManager.BridgeHeightAboveWater)) * 0.5f;
                        }
                    }
                }
            }

            // Objects that float are never placed below the shallow water surface.
            if (objectArchetype.IsOnWaterSurface() && resultingHeight < WaterManager.ShallowWaterLevel)
            {
                resultingHeight = WaterManager.ShallowWaterLevel;
            }

            return resultingHeight;
        }

        #endregion

        #region Query: Is available

        private static bool TilesGroupsContainsDeepWater(PCTilesDefinitionsGroupInstance g)
        {
            return g.ContainsAnyTileOfType(PCDataTilesTuple.EType.DeepWater);
        }

        /// <summary>
        /// Overload for callers that do not need the tile list.
        /// </summary>
        public bool IsAvailableAreaForNewObject(IVisibleArchetype objectArchetype, Vector3 pos, bool shouldSwapSlotSize = false, bool canFixRotation = false, 
                                                int scaleBonus = 0, int rotationIndex = 0, 
                                                bool updateInteractionTexture = false, bool haveMaterials = false, 
                                                bool checkRegionAvailability = false, bool isCurrentSelection = false, PCTerrainGridSelectionStatusCollection selectionStatusCollection = null)
        {
            return IsAvailableAreaForNewObject(out _, objectArchetype, pos, shouldSwapSlotSize, canFixRotation, scaleBonus, rotationIndex, updateInteractionTexture, haveMaterials, checkRegionAvailability, isCurrentSelection, selectionStatusCollection);
        }

        public bool IsAvailableAreaForNewObject(out List<PCTerrainGridTile> tiles, IVisibleArchetype objectArchetype, Vector3 pos, bool shouldSwapSlotSize, bool canFixRotation, 
                                                int scaleBonus, int rotationIndex, 
                                                bool updateInteractionTexture = false, bool haveMaterials = false, 
                                                bool checkRegionAvailability = false, bool isCurrentSelection = false, PCTerrainGridSelectionStatusCollection selectionStatusCollection = null)
        {
            tiles = null;
            if (objectArchetype == null)
            {
                return false;
            }
            // Always checks the ground with no margin, and asks for warnings only while previewing
            // the current selection.
            return CheckAreaForObject(out tiles, objectArchetype, pos, shouldSwapSlotSize, canFixRotation, scaleBonus, rotationIndex, true, 0, updateInteractionTexture, haveMaterials, false, checkRegionAvailability, isCurrentSelection, selectionStatusCollection, false, updateInteractionTexture && isCurrentSelection);
        }

        #endregion
        //-----------------------------
        #region Set stuffs in/on/around terrain

        public bool CleanArea(PCTerrainGridTile tile, PCStructureInstance structureInstance, bool cleanTileType = false, bool onlyIfNoActiveObjects = false, List<PCTerrainGridTile> tiles2clean = null)
        {
            if (tile != null)
            {
                if (tiles2clean != null || tile.Content.IsSomeStructure())
                {
                    if (tiles2clean == null)
                    {
                        bool shouldSwap = tile.Content.ShouldSwapSlotSizeBecauseOfStructureRotation();
                        structureInstance = tile.Content.GetStructure();
                        bool someInstance = structureInstance != null && !structureInstance.WasDisposed();

                        if (onlyIfNoActiveObjects && someInstance)
                        {
                            return false;
                        }

                        // Without a live instance, or when the area check fails, the structure's
                        // own occupied tiles are used instead.
                        if ((!someInstance || !CheckAreaForObject(out tiles2clean, structureInstance.GetBuildableArchetype(), tile.CenterPosition, shouldSwap, false, structureInstance.ScaleBonus, tile.Content.GetContentRotationIndex())) || tiles2clean == null)
                        {
                            tiles2clean = tile.Content.TileStructure.OccupiedTiles;
                        }
                    }
                    
                    if (tiles2clean != null)
                    {
                        return false;
                    }
                    else
                    {
                        Debug.LogError("CleanArea: tiles2clean == null! - We shouldn't be here!");
                    }
                }
                else
                {
                    Debug.LogError("CleanArea: nothing to check! - We shouldn't be here ?");
                    return false;
                }
            }
            else
            {
                Debug.LogError("CleanArea: tile == null! - We shouldn't be here!");
                return false;
            }
            Debug.LogError("CleanArea: unknown error! - We shouldn't be here ?");
            return false;
        }

        /// <summary>
        /// Only structures are placed; other visible object types are ignored. A null instance
        /// returns early and logs an error only when no PCArchTestController instance exists.
        /// </summary>
        public void SetAreaForNewObject(PCWorldObject instance, Vector3 pos, int rotationIndex, int scaleBonus, bool showBuildObjects = false)
        {
            if (instance == null)
            {
                if (PCArchTestController.Instance.SafeIsUnityNull())
                {
                    Debug.LogError("SetAreaForNewObject: instance == null! - We shouldn't be here!");
                }
                return;
            }
            else if (instance.GetVisibleObjectType() == EVisibleObjectType.Structure)
            {
                SetAreaForNewStructure((PCStructureInstance)instance, pos, rotationIndex, scaleBonus, showBuildObjects);
            }
        }

        /// <summary>
        /// Writes the structure into every tile of its footprint at pos, with the rotation deciding
        /// the X/Y swap.
        /// </summary>
        public void SetAreaForNewStructure(PCStructureInstance structureInstance, Vector3 pos, int rotationIndex, int scaleBonus, bool showBuildObjects = false)
        {
            if (structureInstance == null)
            {
                Debug.LogError("SetAreaForNewStructure: structureInstance == null! - We shouldn't be here!");
                return;
            }

            // Runs without a ground test, so it only fails when no center tile can be found, and
            // then logs an error.
            if (CheckAreaForObject(out var tiles, structureInstance.GetBuildableArchetype(), pos, ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotationIndex), 
                                   false, scaleBonus, rotationIndex) && 
                tiles != null)
            {
                if (!showBuildObjects)
                {
                    if (structureInstance.StructureType == EStructureType.BuildingBuildCommand)
                    {
                        showBuildObjects = true;
                    }
                    if (structureInstance.StructureType == EStructureType.RoadBuildCommand)
                    {
                        showBuildObjects = false;
                    }
                }

                // Platform roads are stored as the tile's platform structure, which leaves room
                // for a separate structure on the same tile.
                if(structureInstance.GetBuildableArchetype() is PCLogisticRoad road && road.IsPlatform())
                {
                    foreach (var tile in tiles)
                    {
                        tile.Content.SetPlatformStructure(structureInstance);
                    }
                }
                else
                {
                    foreach (var tile in tiles)
                    {
                        tile.Content.SetStructure(structureInstance);
                    }
                }
            }
            else
            {
                Debug.LogError("SetAreaForNewObject: CheckAreaForObject Failed! - We shouldn't be here!");
            }
        }

        public void SetAreaForNewResource(PCStructureInstance structureInstance, PCResourceDepositInstance resourceDepositInstance, Vector3 pos, int rotationIndex, int scaleBonus, bool showBuildObjects = false, IBuildableArchetype buildableArchetype = null)
        {
            if (resourceDepositInstance == null)
            {
                Debug.LogError("SetAreaForNewObject: resourceDepositInstance == null! - We shouldn't be here!");
                return;
            }

            // An explicit buildableArchetype overrides the structure's own archetype for the
            // footprint.
            if (CheckAreaForObject(out var tiles, buildableArchetype ?? structureInstance.GetBuildableArchetype(), pos, ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotationIndex), 
                                   false, scaleBonus, rotationIndex) && 
                tiles != null)
            {
                foreach (var tile in tiles)
                {
                    tile.Content.SetResource(resourceDepositInstance);
                }
            }
            else
            {
                Debug.LogError("SetAreaForNewResource: CheckAreaForObject Failed! - We shouldn't be here!");
            }
        }

        public void SetAreaForNewResource(PCResourceDepositInstance resourceDepositInstance, Vector3 pos, int rotationIndex, int scaleBonus, bool showBuildObjects = false)
        {
            if (resourceDepositInstance == null)
            {
                Debug.LogError("SetAreaForNewObject: resourceDepositInstance == null! - We shouldn't be here!");
                return;
            }

            if (CheckAreaForObject(out var tiles, resourceDepositInstance.GetConsumableArchetype(), pos, ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(rotationIndex), 
                                   false, scaleBonus, rotationIndex) && 
                tiles != null)
            {
                foreach (var tile in tiles)
                {
                    tile.Content.SetResource(resourceDepositInstance);
                }
            }
            else
            {
                Debug.LogError("SetAreaForNewResource: CheckAreaForObject Failed! - We shouldn't be here!");
            }
        }

        /* Update the terrain vertices heights on the center area containing the new object from its centerPosition (use the executing core) */
        public Action PrepareTerrainForNewObject(Vector2Int slots, Vector3 visualPosition, PCTerrainGridTile centerTile, Vector3 offsetByHalf, bool updateHeight, bool drawOnTerrain, bool rotationSwap)
        {
            // Multicast delegate: every heightmap area changed in a section adds one undo step. It
            // stays null when nothing changed.
            Action cleanAction = null;

            var centerTile_private = centerTile;
            // The flattened area extends one tile beyond the footprint on every side.
            int margin = 1;
            
            bool updateHeight_private = updateHeight;
            
            Vector2Int slots_private = slots;
            Vector3 offsetByHalf_private = offsetByHalf;

            // With rotation the footprint and the half-tile offset swap their X and Z together.
            if (rotationSwap)
            {
                slots_private = new Vector2Int(slots_private.y, slots_private.x);
                offsetByHalf_private = new Vector3(offsetByHalf_private.z, offsetByHalf_private.y, offsetByHalf_private.x);
            }

            // While a PCArchTestController instance exists the terrain is neither reshaped nor
            // painted.
            if (PCArchTestController.Instance)
            {
                updateHeight_private = drawOnTerrain = false;
            }

            // Project-wide switches in the manager can turn heightmap and splat changes off
            // independently.
            if (!TerrainGridManager.TerrainHeightMapModificationEnabled)
            {
                updateHeight_private = false;
            }

            if (!TerrainGridManager.TerrainSplatMapModificationEnabled)
            {
                drawOnTerrain = false;
            }

            // A footprint with zero area, or nothing left to do, returns null.
            if (slots_private.x * slots_private.y != 0 && (updateHeight_private || drawOnTerrain))
            {
                // Target as a normalized heightmap value. Example: Y 10, foundation depth 2, max
                // terrain height 500 → 12 / 500 = 0.024.
                float newTerrainHeight = (visualPosition.y + TerrainGridManager.DepthOfStructureFoundation) / MaxTerrainHeight;

                // Every section under a corner of the grown footprint is handled separately with
                // its own heightmap.
                foreach (var terrainSection in GetSectionsByArea(centerTile_private.GlobalIndex_X, centerTile_private.GlobalIndex_Y, slots_private.x, slots_private.y, margin))
                {
                    {
                        int tilesCountX = terrainSection.TilesCountX; 
                        int tilesCountY = terrainSection.TilesCountY; 
                        
                        int heightMapResolution = terrainSection.ThisTerrainData.heightmapResolution;
                        int alphaMapResolution = terrainSection.ThisTerrainData.alphamapResolution;

                        // Center tile in this section's local tile indices, so it can fall outside
                        // 0..TilesCount for neighboring sections.
                        Vector2Int centerTileIndex = new Vector2Int((centerTile_private.GlobalIndex_X - terrainSection.SectionTileIndexOffset_X), (centerTile_private.GlobalIndex_Y - terrainSection.SectionTileIndexOffset_Y));
                        
                        if (updateHeight_private)
                        {
                            {
                                // Half extents including the margin. Example: 3 slots with margin
                                // 1 give 2.5.
                                Vector2 slotSize = new Vector2((slots_private.x + 2 * margin) * 0.5f, (slots_private.y + 2 * margin) * 0.5f);

                                // Tile range around the center, clamped to the section and scaled
                                // to heightmap pixels with +0.5 rounding. Example: center 100,
                                // half 2.5, offset 0, 256 tiles, resolution 513: from 97 → 194, to
                                // 103 → 206, so 12 pixels.
                                int fromPixelX = Mathf.FloorToInt(Mathf.Clamp(centerTileIndex.x - (slotSize.x + 0.5f - offsetByHalf_private.x), 0, tilesCountX) / tilesCountX * heightMapResolution + 0.5f);

                                int fromPixelY = Mathf.FloorToInt(Mathf.Clamp(centerTileIndex.y - (slotSize.y + 0.5f - offsetByHalf_private.z), 0, tilesCountY) / tilesCountY * heightMapResolution + 0.5f);

                                {
                                    int toPixelX = Mathf.FloorToInt(Mathf.Clamp(centerTileIndex.x + (slotSize.x + 0.5f - offsetByHalf_private.x), 0, tilesCountX) / tilesCountX * heightMapResolution + 0.5f);

                                    int toPixelY = Mathf.FloorToInt(Mathf.Clamp(centerTileIndex.y + (slotSize.y + 0.5f - offsetByHalf_private.z), 0, tilesCountY) / tilesCountY * heightMapResolution + 0.5f);

                                    // Nothing is done when the range is empty or starts outside
                                    // the heightmap.
                                    if (fromPixelX >= 0 && fromPixelY >= 0 && toPixelX > fromPixelX && toPixelY > fromPixelY && fromPixelX < heightMapResolution && fromPixelY < heightMapResolution)
                                    {
                                        int globalPixelsX = toPixelX - fromPixelX;
                                        int globalPixelsY = toPixelY - fromPixelY;

                                        int pixelsSizeX = globalPixelsX;
                                        int pixelsSizeY = globalPixelsY;

                                        // Clips the size so the area ends inside the heightmap;
                                        // globalPixels keeps the unclipped size for the edge
                                        // falloff.
                                        if (fromPixelX + pixelsSizeX >= heightMapResolution)
                                        {
                                            pixelsSizeX = heightMapResolution - fromPixelX;
                                        }
                                        if (fromPixelY + pixelsSizeY >= heightMapResolution)
                                        {
                                            pixelsSizeY = heightMapResolution - fromPixelY;
                                        }

                                        // The first call records the area and later calls grow it
                                        // to the union. Each RectInt edge setter keeps the
                                        // opposite edge fixed. The undo step calls it again, so
                                        // the same area is reapplied.
                                        void MarkHeightMapAreaDirty()
                                        {
                                            if (!terrainSection.ThisTerrainRuntimeData.DirtyHeightMap)
                                            {
                                                terrainSection.ThisTerrainRuntimeData.DirtyHeightMap = true;
                                                terrainSection.ThisTerrainRuntimeData.HeightMapAreaToApply = new RectInt(fromPixelX, fromPixelY, pixelsSizeX, pixelsSizeY);
                                            }
                                            else
                                            {
                                                if (fromPixelX < terrainSection.ThisTerrainRuntimeData.HeightMapAreaToApply.xMin)
                                                {
                                                    terrainSection.ThisTerrainRuntimeData.HeightMapAreaToApply.xMin = fromPixelX;
                                                }
                                                if (fromPixelX + pixelsSizeX > terrainSection.ThisTerrainRuntimeData.HeightMapAreaToApply.xMax)
                                                {
                                                    terrainSection.ThisTerrainRuntimeData.HeightMapAreaToApply.xMax = fromPixelX + pixelsSizeX;
                                                }
                                                if (fromPixelY < terrainSection.ThisTerrainRuntimeData.HeightMapAreaToApply.yMin)
                                                {
                                                    terrainSection.ThisTerrainRuntimeData.HeightMapAreaToApply.yMin = fromPixelY;
                                                }
                                                if (fromPixelY + pixelsSizeY > terrainSection.ThisTerrainRuntimeData.HeightMapAreaToApply.yMax)
                                                {
                                                    terrainSection.ThisTerrainRuntimeData.HeightMapAreaToApply.yMax = fromPixelY + pixelsSizeY;
                                                }
                                            }
                                        }

                                        MarkHeightMapAreaDirty();

                                        // Width of the blend band at the area's edge in pixels.
                                        // Example: margin 1, 256 tiles, resolution 513 → 3 / 256 ×
                                        // 513 ≈ 6.
                                        int stepSize = Mathf.FloorToInt((2 + margin) / (float)tilesCountX * heightMapResolution);

                                        // Per-pixel change relative to the default height, kept
                                        // for the undo step.
                                        float[,] heighMapChanges = new float[pixelsSizeY, pixelsSizeX];

                                        PCStructureInstance structure;
                                        PCTerrainGridTile ignoredTile = null;
                                        
                                        for (int pxLY = 0; pxLY < pixelsSizeY; pxLY++)
                                        {
                                            int pY = fromPixelY + pxLY;
                                            for (int pxLX = 0; pxLX < pixelsSizeX; pxLX++)
                                            {
                                                int pX = fromPixelX + pxLX;
                                                {
                                                    PCTerrainGridTile tile = terrainSection.GetSafeTileByTexture(pX, pY, heightMapResolution);
                                                    if (tile == null)
                                                    {
                                                        continue;
                                                    }
                                                    else if (tile == ignoredTile)
                                                    {
                                                        continue;
                                                    }
                                                    else 
                                                        if (tile.DefinitionAsset.Data.Type == PCDataTilesTuple.EType.ShallowWater 
                                                        || tile.DefinitionAsset.Data.Type == PCDataTilesTuple.EType.UnavailableGround 
                                                        || tile.DefinitionAsset.IsHardMaterial 
                                                        || ((structure = tile.Content.GetStructure())
                                                            && structure.GetStructureType() == EStructureType.Road))
                                                    {
                                                        // Water, unavailable ground, hard materials and
                                                        // roads are never reshaped. Only the last skipped
                                                        // tile is remembered, so its other pixels are
                                                        // skipped without repeating the tests.
                                                        ignoredTile = tile;
                                                        continue;
                                                    }
                                                    
                                                    // HeightMap is indexed [y, x], the order of Unity
                                                    // heightmap arrays.
                                                    float currentHeight = terrainSection.ThisTerrainRuntimeData.HeightMap[pY, pX];
                                                    float defaultHeight = terrainSection.ThisTerrainRuntimeData.GetDefaultHeight(pY, pX);
                                                    float newHeight = newTerrainHeight;

                                                    Vector2 dist2EdgeVec;
                                                    // Distance from the area's edge in units of
                                                    // stepSize: 0 at the edge and 1 or more inside the
                                                    // band. Example: 12 pixels and stepSize 6: pixel 0 →
                                                    // 0, pixel 3 → 1, pixel 6 → 2.
                                                    dist2EdgeVec.x = (1-Math.Abs((pxLX - globalPixelsX / 2f) / (globalPixelsX / 2f))) / (stepSize / (float)globalPixelsX) ;
                                                    dist2EdgeVec.y = (1-Math.Abs((pxLY - globalPixelsY / 2f) / (globalPixelsY / 2f))) / (stepSize / (float)globalPixelsY) ;
                                                    
                                                    // Clamped to 0..1, so the interior counts as fully
                                                    // inside.
                                                    dist2EdgeVec.x = dist2EdgeVec.x < 0 ? 0 : dist2EdgeVec.x > 1 ? 1 : dist2EdgeVec.x;
                                                    dist2EdgeVec.y = dist2EdgeVec.y < 0 ? 0 : dist2EdgeVec.y > 1 ? 1 : dist2EdgeVec.y;

                                                    // The axis nearest its edge decides how far the
                                                    // pixel is toward the edge.
                                                    float distFactor = 1 - Mathf.Min(dist2EdgeVec.x, dist2EdgeVec.y);
                                                    
                                                    // In the band's corners both axes count together.
                                                    // Example: (0.5, 0.5) gives a length of 0.707
                                                    // instead of 0.5, which rounds the corners.
                                                    if (dist2EdgeVec.x < 1 && dist2EdgeVec.y < 1)
                                                    {
                                                        distFactor = (Vector2.one - dist2EdgeVec).magnitude;
                                                    }

                                                    // Weight 1 in the interior falling to 0 at the edge.
                                                    // Example: distances (0.5, 1) → factor 0.5 → w 0.75.
                                                    float w = 1 - distFactor * distFactor;
                                                    
                                                    // In the band, a pixel already changed from its
                                                    // default under content is pulled toward its current
                                                    // height: 80 % kept when lowering and 20 % when
                                                    // raising, so nearby flattened ground is not dug
                                                    // away.
                                                    if (w < 0.999f)
                                                    {
                                                        if (currentHeight != defaultHeight && tile.Content.IsSomeContent())
                                                        {
                                                            if (newHeight < currentHeight)
                                                            {
                                                                newHeight = Mathf.Lerp(newHeight, currentHeight, 0.8f);
                                                            }
                                                            else
                                                            {
                                                                newHeight = Mathf.Lerp(newHeight, currentHeight, 0.2f);
                                                            }
                                                        }
                                                    }

                                                    // SmoothStep eases between the current and target
                                                    // heights, so the edge falls off softly.
                                                    newHeight = Mathf.SmoothStep(currentHeight, newHeight, w);

                                                    // The delta is measured from the default height, not
                                                    // from the height before this change.
                                                    heighMapChanges[pxLY, pxLX] = newHeight - defaultHeight;
                                                    terrainSection.ThisTerrainRuntimeData.HeightMap[pY, pX] = newHeight;
                                                }
                                            }
                                        }

                                        {
                                            int capturedHeightMapResolution = heightMapResolution;
                                            var capturedTerrainSection = terrainSection;

                                            // Undo step: each recorded delta is subtracted again,
                                            // except under tiles that still hold content. It does
                                            // nothing once the application is quitting.
                                            void ChangeTerrain()
                                            {
                                                if (PCGameController.wasApplicationQuit)
                                                {
                                                    return;
                                                }

                                                for (int y = 0; y < pixelsSizeY; y++)
                                                {
                                                    int pY = fromPixelY + y;
                                                    for (int x = 0; x < pixelsSizeX; x++)
                                                    {
                                                        int pX = fromPixelX + x;
                                                        {
                                                            PCTerrainGridTile tile = capturedTerrainSection.GetSafeTileByTexture(pX, pY, capturedHeightMapResolution);
                                                            // Pixels of tiles that still hold content keep their
                                                            // flattened height.
                                                            if (tile != null && tile.Content.IsSomeContent())
                                                            {
                                                                continue;
                                                            }

                                                            float currentHeight = capturedTerrainSection.ThisTerrainRuntimeData.HeightMap[pY, pX];
                                                            float defaultHeight = capturedTerrainSection.ThisTerrainRuntimeData.GetDefaultHeight(pY, pX);
                                                            float diffHeight = currentHeight - heighMapChanges[y, x];

                                                            bool carefullyCheck = false;

                                                            // When removing the delta would reach or pass the
                                                            // default height, the pixel snaps to the default
                                                            // instead. Example: default 0.02, current 0.03:
                                                            // delta 0.015 → 0.015 snaps to 0.02; delta 0.005 →
                                                            // 0.025 is kept. A zero delta always snaps.
                                                            if (!carefullyCheck &&
                                                                (diffHeight <= currentHeight && diffHeight <= defaultHeight
                                                                 || currentHeight >= defaultHeight && diffHeight <= defaultHeight
                                                                 || diffHeight >= currentHeight && diffHeight >= defaultHeight
                                                                 || currentHeight <= defaultHeight && diffHeight >= defaultHeight
                                                                )
                                                               )
                                                            {
                                                                capturedTerrainSection.ThisTerrainRuntimeData.HeightMap[pY, pX] = defaultHeight;
                                                                continue;
                                                            }

                                                            capturedTerrainSection.ThisTerrainRuntimeData.HeightMap[pY, pX] = diffHeight;
                                                        }
                                                    }
                                                }

                                                // Marks the same area dirty again, so the restored
                                                // heights get applied.
                                                MarkHeightMapAreaDirty();
                                            }

                                            // The local function captures this section and its
                                            // pixel range, so each undo step restores only its own
                                            // area.
                                            cleanAction += ChangeTerrain;
                                        }
                                    }
                                }
                            }
                        }
                    }
                } 
            }

            // The caller runs the returned delegate later to revert the changes.
            return cleanAction;
        }
        #endregion

        #region Get tiles in range

        /// <summary>
        /// Copies the checker's result, which the checker may reuse on the next query.
        /// </summary>
        public List<PCTerrainGridTile> GetNewListOfTilesInRange(float range, PCWorldObjectGridCoords gridCoords, float minRange = 0f, Func<PCTerrainGridTile, bool> stopFunction = null, bool inverseMode = false)
        {
            return GetTilesInRangeCollection(range, gridCoords, minRange, stopFunction, inverseMode).ToList();
        }

        public IReadOnlyCollection<PCTerrainGridTile> GetTilesInRangeCollection(float range, Vector2Int centerTilePosition, float minRange = 0f, Func<PCTerrainGridTile, bool> stopFunction = null, bool inverseMode = false)
        {
            // The manager's shared temporary coordinates are reset for each call, so they are only
            // valid until the next call.
            PCWorldObjectGridCoords gridCoords = TerrainGridManager.WorldObjectGridCoords_Temp;
            gridCoords.Setup(centerTilePosition);
            return _TilesInRangeChecker.GetTilesInRangeCollection(range, gridCoords, minRange, stopFunction, inverseMode);
        }

        /// <summary>
        /// The returned collection belongs to the checker; copy it when it must outlive the next
        /// query.
        /// </summary>
        public IReadOnlyList<PCTerrainGridTile> GetTilesInRangeCollection(float range, PCWorldObjectGridCoords gridCoords, float minRange = 0f, Func<PCTerrainGridTile, bool> stopFunction = null, bool inverseMode = false)
        {
            return _TilesInRangeChecker.GetTilesInRangeCollection(range, gridCoords, minRange, stopFunction, inverseMode);
        }

        /// <summary>
        /// Decides whether a platform's tiles need walls around them. Without walls around
        /// platforms it asks whether they connect different clusters or regions. Otherwise it
        /// checks for touching cluster walls and, for a new platform with no platform neighbors,
        /// ground under a neighbor.
        /// </summary>
        public bool ShouldPlatformCreateClusterWalls(HashSet<PCTerrainGridTile> platformTiles, bool isNewPlatform = false)
        {
            if (!LogisticManager.CreateWallsAroundPlatforms)
            {
                // Only connectivity matters in this mode; the neighbor set is not used.
                if (CheckTilesAreConnectedWithAnyOtherCluster(platformTiles, out var _))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // A wall whose end meets a corner of the platform means walls are needed.
            if (CheckTilesAreConnectedWithAnyOtherClusterWall(platformTiles, out var neighborTiles, out var isAnyPlatformTile))
            {
                return true;
            }
            else if(isNewPlatform && !isAnyPlatformTile)
            {
                // A new platform away from other platforms needs walls as soon as any neighbor has
                // ground under it.
                foreach (var tile in neighborTiles)
                {
                    if (tile.IsGroundUnder())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        
        
        /// <summary>
        /// True when the tile set touches two different clusters or regions through its direct
        /// neighbors outside the set. Each neighbor is considered once across all tiles of the set.
        /// </summary>
        public bool CheckTilesAreConnectedWithAnyOtherCluster(HashSet<PCTerrainGridTile> tilesToCheck, out HashSet<PCTerrainGridTile> allNeighborTiles)
        {
            _ = new HashSet<PCClusterWall>();
            allNeighborTiles = new HashSet<PCTerrainGridTile>();
            HashSet<PCCluster> neighborClusters = new HashSet<PCCluster>();
            HashSet<int> regionIndices = new HashSet<int>();
            int unitsPerTileTmp = TerrainGridManager.UnitsPerTile;
            float halfUnitsPerTile = 0.5f * unitsPerTileTmp;
            foreach (var tile in tilesToCheck)
            {
                List<Vector2> thisPositions = new List<Vector2>
                {
                    new Vector2(tile.GroundCenterPosition.x - halfUnitsPerTile, tile.GroundCenterPosition.z - halfUnitsPerTile),
                    new Vector2(tile.GroundCenterPosition.x + halfUnitsPerTile, tile.GroundCenterPosition.z - halfUnitsPerTile),
                    new Vector2(tile.GroundCenterPosition.x + halfUnitsPerTile, tile.GroundCenterPosition.z + halfUnitsPerTile),
                    new Vector2(tile.GroundCenterPosition.x - halfUnitsPerTile, tile.GroundCenterPosition.z + halfUnitsPerTile)
                };

                // Only the four direct neighbors count; diagonal contact is ignored.
                var neighbors = tile.GetNeighborTiles((-1, 0), (1, 0), (0, -1), (0, 1));

                var clusterThis = tile.GetClusterOnTile();
                var regionIndexThis = tile.RegionAvailabilityID;

                // May adjust the tile's cluster and region before they are compared.
                ClusterManager.IfNeededTryFixClosestClusterAndRegion(null, tile, ref clusterThis, ref regionIndexThis);

                bool thisElementIsOnRegion = regionIndexThis > 0;

                foreach (var neighbor in neighbors)
                {
                    // Skips missing tiles, tiles of the set itself, and neighbors already seen
                    // from another tile of the set.
                    if (!PCTerrainGridTile.Exist(neighbor) || tilesToCheck.Contains(neighbor) || !allNeighborTiles.Add(neighbor))
                    {
                        continue;
                    }
                    {
                        {
                            var cluster = neighbor.GetClusterOnTile();
                            var regionIndex = neighbor.RegionAvailabilityID;
                            
                            // The neighbor's cluster and region may be adjusted too, with the
                            // current tile passed in a one-element set.
                            ClusterManager.IfNeededTryFixClosestClusterAndRegion(new HashSet<PCTerrainGridTile>(){tile},
                                                                            neighbor, ref cluster, ref regionIndex);
                            bool otherElementIsOnRegion = regionIndex > 0 ;
                            // When both sides have clusters, only a cluster mismatch counts; a
                            // match moves on to the next neighbor.
                            if (clusterThis && cluster)
                            {
                                if (cluster != clusterThis)
                                {
                                    return true;
                                }
                                continue;
                            }
                            else if (thisElementIsOnRegion && otherElementIsOnRegion)
                            {
                                // Without clusters on both sides, two different positive region
                                // IDs count as a connection.
                                if (regionIndexThis != regionIndex)
                                {
                                    return true;
                                }
                                continue;
                            }
                            
                            // Mixed cases only count across open ground: neighbors behind a wall
                            // are not collected. Two distinct clusters, or two distinct regions,
                            // among the collected neighbors mean true.
                            if (!ClusterManager.IsWallBetweenTiles(tile, neighbor))
                            {
                                if (cluster && neighborClusters.Add(cluster))
                                {
                                    if (neighborClusters.Count > 1)
                                    {
                                        return true;
                                    }
                                }
                                if (otherElementIsOnRegion && regionIndices.Add(regionIndex))
                                {
                                    if (regionIndices.Count > 1)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
        
        public bool CheckTilesAreConnectedWithAnyOtherClusterWall(HashSet<PCTerrainGridTile> tilesToCheck)
        {
            return CheckTilesAreConnectedWithAnyOtherClusterWall(tilesToCheck, out _, out _);
        }
        
        /// <summary>
        /// True when a cluster wall on any outside neighbor, and not between that neighbor and the
        /// set, has an end at a corner of a set tile. It also returns the outside neighbors and
        /// whether any of them is a platform tile.
        /// </summary>
        public bool CheckTilesAreConnectedWithAnyOtherClusterWall(HashSet<PCTerrainGridTile> tilesToCheck, out HashSet<PCTerrainGridTile> neighborTiles, out bool isAnyPlatformTile)
        {
            isAnyPlatformTile = false;
            
            HashSet<PCClusterWall> allClusterWalls = new HashSet<PCClusterWall>();
            neighborTiles = new HashSet<PCTerrainGridTile>();
            
            int unitsPerTileTmp = TerrainGridManager.UnitsPerTile;
            float halfUnitsPerTile = 0.5f * unitsPerTileTmp;
            foreach (var tile in tilesToCheck)
            {
                List<Vector2> thisPositions = new List<Vector2>
                {
                    new Vector2(tile.GroundCenterPosition.x - halfUnitsPerTile, tile.GroundCenterPosition.z - halfUnitsPerTile),
                    new Vector2(tile.GroundCenterPosition.x + halfUnitsPerTile, tile.GroundCenterPosition.z - halfUnitsPerTile),
                    new Vector2(tile.GroundCenterPosition.x + halfUnitsPerTile, tile.GroundCenterPosition.z + halfUnitsPerTile),
                    new Vector2(tile.GroundCenterPosition.x - halfUnitsPerTile, tile.GroundCenterPosition.z + halfUnitsPerTile)
                };

                // Only the four direct neighbors are visited, each once for the whole set.
                foreach (var neighbor in tile.GetNeighborTiles((-1, 0), (1, 0), (0, -1), (0, 1)))
                {
                    if (!PCTerrainGridTile.Exist(neighbor) || tilesToCheck.Contains(neighbor) || !neighborTiles.Add(neighbor))
                    {
                        continue;
                    }
                    {
                        // Any platform tile among the neighbors makes isAnyPlatformTile true,
                        // which ShouldPlatformCreateClusterWalls uses.
                        if (neighbor.IsPlatformTile())
                        {
                            isAnyPlatformTile = true;
                        }
                        // Works on a snapshot of the walls.
                        var clusterWalls = neighbor.ClusterWalls.ToArray();
                        {
                            foreach (var wall in clusterWalls)
                            {
                                if (!wall)
                                {
                                    continue;
                                }
                                // A wall between this tile and the neighbor is skipped, since it
                                // borders the set instead of touching it at a corner.
                                if (wall.IsWallBetween(tile, neighbor))
                                {
                                    continue;
                                }
                                if (allClusterWalls.Add(wall) == false)
                                {
                                    continue;
                                }

                                // Each wall is tested once, by comparing its end positions with
                                // this tile's corners.
                                List<Vector2> wallPositions = wall.OppositeTiles.GetWallEndsPositions();

                                foreach (var wallPosition in wallPositions)
                                {
                                    foreach (var thisPosition in thisPositions)
                                    {
                                        // Example: tile center (10, 10) with 4 units per tile has
                                        // corners (8, 8), (12, 8), (12, 12) and (8, 12); a wall
                                        // ending near (12, 12) within IsAlmostEqual returns true.
                                        if (thisPosition.x.IsAlmostEqual(wallPosition.x) && thisPosition.y.IsAlmostEqual(wallPosition.y))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        #endregion

        #region Structure/Resource visual effects

        /// <summary>
        /// Asks the world object controller to demount the tile's structure; false for a null tile
        /// or a tile without a live structure.
        /// </summary>
        public bool DemountObjectAtTile(PCTerrainGridTile tile)
        {
            PCStructureInstance structureInstance = null;
            if (tile != null)
            {
                PCStructureInstance structure = tile.Content.GetStructure();
                structureInstance = structure;
                if (structure && structureInstance)
                {
                    return WorldObjectController.DemountObject(structureInstance);
                }
            }
            return false;
        }

        /// <summary>
        /// The Request… methods below only raise their event when someone is subscribed; nothing
        /// happens otherwise.
        /// </summary>
        public void RequestExplorationFlare(PCLogisticExplorationPoint explorationPoint)
        {
            EventExplorationFlareRequested?.Invoke(explorationPoint);
        }

        public void RequestStructureEffect(PCStructureInstance structureInstance, GameObject effect, bool scaleToBuilding = false)
        {
            EventStructureAddEffectRequested?.Invoke(structureInstance, effect, scaleToBuilding);
        }

        public void RequestRemoveStructureEffect(PCStructureInstance structureInstance, GameObject effect)
        {
            EventStructureRemoveEffectRequested?.Invoke(structureInstance, effect);
        }

        public void RequestSpecialVisibility(PCStructureInstance structureInstance, bool active)
        {
            EventSpecialVisibilityActivate?.Invoke(structureInstance, active);
        }

        public void RequestFocusOnTransform(Transform transform, bool lockInput = false)
        {
            EventTransformFocusRequested?.Invoke(transform, lockInput);
        }

        public void RequestFocusOnStructureInstance(PCStructureInstance structureInstance, bool selectStructure = false, bool lockInput = false, bool canBeOverwrite = true)
        {
            EventStructureFocusRequested?.Invoke(structureInstance, selectStructure, lockInput, canBeOverwrite);
        }

        public void RequestDeselectCurrentStructureInstance()
        {
            EventDeselectCurrentRequested?.Invoke();
        }

        public void RequestFocusOnMovingBuildingInstance(PCMovingBuildingInstance movingBuildingInstance)
        {
            EventMovingBuildingInstanceFocusRequested?.Invoke(movingBuildingInstance);
        }

        public void RequestFocusOnSelectedCluster(PCCluster cluster, bool lockInput = false)
        {
            EventSelectedClusterFocusRequested?.Invoke(cluster, lockInput);
        }
        
        public void RequestFocusOnCitizen(PC.Citizens.PCCitizen citizen)
        {
            EventCitizenFocusRequested?.Invoke(citizen);
        }

        public void RequestFocusOnExplorationPoint(PCLogisticExplorationPoint explorationPoint)
        {
            EventExplorationPointFocusRequested?.Invoke(explorationPoint);
        }

        /// <summary>
        /// Cancels demounting when the tile's structure content is a deconstruction command; other
        /// content is left alone.
        /// </summary>
        public void CancelDemountObjectAtTile(PCTerrainGridTile tile)
        {
            if (tile != null)
            {
                PCDeconstructionCommand deconstructionCommand = tile.Content.GetStructure().GetStructureContent() as PCDeconstructionCommand;
                if (deconstructionCommand != null)
                {
                    deconstructionCommand.Cancel();
                }
            }
        }

        public void RequestBuildingMove(IPCMovableBuilding movableBuilding)
        {
            EventBuildingMoveRequested?.Invoke(movableBuilding);
        }
        #endregion
        //-----------------------------
    }
}
