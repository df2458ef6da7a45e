/*
 * Maintains a per-tile fog-of-war map and drives the fog materials that sample it. Tiles report
 * visibility changes into a Color cache, and a dirty rectangle of changed indexes is tracked
 * alongside it. Each OnLateUpdate copies that rectangle into a float Texture2D, uploads it, and
 * mirrors it into a RenderTexture when the platform can copy a texture into one. Initialize must
 * run after injection and before tiles report changes, because it sizes the texture and cache and
 * assigns the static Instance. Separately, day-phase fog settings are blended from one phase
 * toward the next, using percentages refreshed on each time tick, and written to the materials
 * every late update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Newtonsoft.Json;
using Nanolod;
using PC.WorldView;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.Profiling;
using Zenject;
using ArrayExtensions = IXRANEX.ArrayExtensions;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PC.TerrainGrid
{
    public class PCTerrainGridFogOfWarController : MonoBehaviour, ITimeClient
    {

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticFieldsOnGameStart()
        {
            Instance = null;
        }

        /// <summary>
        /// Assigned by Initialize, not Awake, and set to null on subsystem registration so it
        /// doesn't carry over between play sessions.
        /// </summary>
        public static PCTerrainGridFogOfWarController Instance;
        #region Inspector

        [SerializeField, Inject] private PCTerrainGridManager TerrainGridManager;
        [SerializeField, Inject] private IGameManager GameManager;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCTimeManager TimeManager;
        [SerializeField] private PCTerrainGridController TerrainGridController;
        [SerializeField] public List<Material> FogOfWarMaterials;
        /// <summary>
        /// Filled lazily by SetLowResolutionRenderingPass with each fog material's render queue as
        /// first seen, so later calls can write that original queue back.
        /// </summary>
        [JsonIgnore] private Dictionary<Material, int> DefaultRenderQueuePerFOWMaterial;
        [SerializeField] public Material FogOfWarReflectionMaterial;
        [SerializeField] public List<Material> FogOfWarMaterialsToApplyColor;

        public Texture2D TestFogOfWarMapTexture;
        [SerializeField] public Texture2D FogOfWarMapTexture; // many changes per frame
        [SerializeField] public RenderTexture FogOfWarMapRT; // fast rendering
        public const bool LowResolutionAvailableToEnable = false;

        /// <summary>
        /// One Color per tile inside the section-aligned area (TilesCountInMap), row-major with
        /// index Y * TilesCountInMap.x + X. It excludes the margin, which is added as an offset
        /// when pixels are written to the texture.
        /// </summary>
        [NonSerialized] public Color[] FogOfWarMapTextureArrayCache;
        /// <summary>
        /// Only Initialize checks this limit; when it is exceeded, an error is logged but the
        /// texture is still created.
        /// </summary>
        public int MaxFogOfWarMapTextureSize { get; private set; } = 4096;

        /// <summary>
        /// Set by every OnTileVisibilityChanged and cleared in OnFogOfWarMapTextureApplied after
        /// the upload in OnLateUpdate.
        /// </summary>
        private bool FogOfWarMapTextureReadyToApply = false;

        [HideInInspector] public Vector2Int FogOfWarMapTextureSize { get; private set; }
        [HideInInspector] public Vector2 FogOfWarMapTextureOffset { get; private set; } //Visual offset of texture

        public Texture GetFogOfWarMapTexture()
        {
            return FogOfWarMapRT ? FogOfWarMapRT : FogOfWarMapTexture;
        }

        #endregion


        public PCDayPhaseSettingsManager DayPhaseSettingsManager => PCDayPhaseSettingsManager.Instance;
        [SerializeField, Range(0, 1)] public float ReduceIntensityOnTheGrounds = 0.5f;
        [SerializeField, Range(0.001f, 10)] public float MaxGroundsHeightToReduceIntensity = 10f;
        [SerializeField, Range(0f, 1)] public float ReduceIntensityOnWater = 0.3f;
        [SerializeField, Range(0.001f, 10)] public float MaxAboveWaterHeightToReduceIntensity = 10f;


        /// <summary>
        /// Settings of the phase before the target; the blend starts from these.
        /// </summary>
        DayPhaseFogOfWarSettingsData CurrentSettings;
        /// <summary>
        /// Settings being faded toward; FadeToTargetSettings does nothing while either this or
        /// CurrentSettings is null.
        /// </summary>
        DayPhaseFogOfWarSettingsData TargetSettings;


        /// <summary>
        /// Phase percentage at the previous tick; with TargetPercentage it forms the pair that
        /// UpdateFadeToTargetSettings interpolates each frame.
        /// </summary>
        float CurrentPercentage;
        float TargetPercentage;

        /// <summary>
        /// Tiles along one section edge: TerrainSize / UnitsPerTile, e.g. 64 / 2 = 32.
        /// </summary>
        int TilesCountPerSection;
        /// <summary>
        /// Channel use as written by OnTileVisibilityChanged: red marks revealed, or holds the
        /// hidden-tile intensity; green marks currently visible; blue is always overwritten with
        /// scaled ground height.
        /// </summary>
        private static readonly Color HiddenColor = new Color(0, 0, 0, 1);
        private static readonly Color RevealedColor = new Color(1, 0, 0, 1);
        private static readonly Color VisibleColor = new Color(1, 1, 0, 1);
        public const int MarginPixels = 10; //left, right, top, bottom. fog interaction. Take a look if VM-3313 problem occured

        private int TerrainSize => TerrainGridManager.TerrainSize;
        private int UnitsPerTile => TerrainGridManager.UnitsPerTile;

        public static int TwiceMarginPixels => MarginPixels * 2;

        /// <summary>
        /// Texture size divided by section size, truncated. TilesCountInMap is that count times
        /// section size, so the cache can cover fewer tiles than the texture.
        /// </summary>
        Vector2Int SectionsCountInMap = Vector2Int.zero;
        Vector2Int TilesCountInMap = Vector2Int.zero;
        /// <summary>
        /// Starts at zero so the first OnLateUpdate past the readiness check always runs
        /// OnScreenResolutionChanged; OnDestroy sets it back to zero.
        /// </summary>
        Vector2Int ScreenResolution = Vector2Int.zero;

        // mark as dirty on texture change
        private int ChangeIndexMinX;
        /// <summary>
        /// Together with ChangeIndexMinX, this is the bounding box of tile indexes changed since
        /// the last upload. ResetChangeIndexes inverts it, with minimums at int.MaxValue and
        /// maximums at int.MinValue, so the first change sets both ends.
        /// </summary>
        private int ChangeIndexMinY;
        private int ChangeIndexMaxX;
        private int ChangeIndexMaxY;

        void Awake()
        {
        }

        void OnEnable()
        {
        }

        void OnDisable()
        {
        }


        /// <summary>
        /// Replacement value that SetRenderingSamplesCount uses for a requested count of 1 or less.
        /// </summary>
        public const int MaxSamples = 40;
        
    
        /// <summary>
        /// Does nothing outside play mode. Removing the phase handler first keeps a repeated setup
        /// from adding a second subscription. Setup then runs now if the game is ready, or later
        /// from the ready event.
        /// </summary>
        private void Start()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            
            DayPhaseSettingsManager.EventNonSerializedPhaseChanged -= OnPhaseChanged;
         
            if (!GameManager.IsGameReadyToPlay())
            {
                GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
            }
            else
            {
                OnGameReadyToPlay();
            }
        }

        private void OnGameReadyToPlay()
        {
            // Removes itself from the ready event, subscribes to phase changes and registers for
            // ticks. It then applies the current phase at once, so the materials match it before
            // the first tick.
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            
            DayPhaseSettingsManager.EventNonSerializedPhaseChanged += OnPhaseChanged;
            TimeManager.RegisterClient(this, 1);
            OnPhaseChanged(DayPhaseSettingsManager.GetCurrentPhase());
        }

        public void OnDestroy()
        {
            // Destroy only, don't clear/null variables untill later, on application focus lost, 
            // cuz if user is on Game scene and click stop mode, variables are cleared and lose their values
            // but cache remains ... then when play mode in game is on again, profiles aren't visible because there are no changes on  the cache and no apply on textures is forced

            RemoveFogTexture();
         
            // Only in play mode: the ready-event and tick unregistration are skipped while the
            // game is reloading or quitting, but the phase handler is removed whenever the
            // settings manager exists.
            if (Application.isPlaying)
            {
                if (!PCGameController.gameReloadingOrQuitting)
                {
                    //* If not, when the game is closed from aborting the game, you'll lose a lot of time 'cause Unobserve will be called a lot of times
                    
                    if(GameManager != null)
                    {
                        GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
                    }

                    if (TimeManager != null)
                    {
                        TimeManager.UnregisterClient(this);
                    }
                }

                
                if (DayPhaseSettingsManager)
                {
                    DayPhaseSettingsManager.EventNonSerializedPhaseChanged -= OnPhaseChanged;
                }
            }

            // Zeroed so that, in a later session, the first late update reapplies the
            // resolution-dependent material state.
            ScreenResolution = Vector2Int.zero;
        }

        public void Initialize()
        {
            Instance = this;
            // The section tile count is needed below to trim the cache to whole sections.
            TilesCountPerSection = TerrainSize / UnitsPerTile;

            // The texture covers every grid tile plus MarginPixels on each side; e.g. 200 x 150
            // tiles give 220 x 170 pixels.
            FogOfWarMapTextureSize = new Vector2Int(TerrainGridController.GetGlobalTilesCountX + TwiceMarginPixels, TerrainGridController.GetGlobalTilesCountY + TwiceMarginPixels);

            if (Mathf.Max(FogOfWarMapTextureSize.x, FogOfWarMapTextureSize.y) > MaxFogOfWarMapTextureSize)
            {
                Debug.LogError($"FogOfWarMapTextureSize({FogOfWarMapTextureSize}) > MaxFogOfWarMapTextureSize({MaxFogOfWarMapTextureSize})");
            }

            // A RenderTexture mirror is created only if Texture-to-RenderTexture copies are
            // supported. Otherwise GetFogOfWarMapTexture hands out the Texture2D itself.
            bool isCopyTextureSupported = (SystemInfo.copyTextureSupport & CopyTextureSupport.TextureToRT) == CopyTextureSupport.TextureToRT;

            if (isCopyTextureSupported)
            {
                FogOfWarMapRT = new RenderTexture(FogOfWarMapTextureSize.x, FogOfWarMapTextureSize.y, 16, RenderTextureFormat.ARGBFloat);
                FogOfWarMapRT.name = "FogOfWarMap_RT";
                FogOfWarMapRT.autoGenerateMips = false;
                // Mips are enabled but not automatic, so CopyTextureToRT calls GenerateMips after
                // each blit.
                FogOfWarMapRT.useMipMap = true;
                Debug.Log($"CopyTextureSupport: { SystemInfo.copyTextureSupport.Log()}");
            }
            else
            {
                Debug.LogError($"System doesn't support CopyTexture to RT. Current copyTextureSupport: { SystemInfo.copyTextureSupport.Log()}");
            }

            
            // The Texture2D gets its own mip chain only when no RenderTexture exists, which is the
            // case where it is the texture sampled.
            bool mips = FogOfWarMapRT ? false : true; // If true, generate mip maps for the texture's current mipmap chain.

            FogOfWarMapTexture = new Texture2D(FogOfWarMapTextureSize.x, FogOfWarMapTextureSize.y, TextureFormat.RGBAFloat, mips);
            FogOfWarMapTexture.name = "FogOfWarMap";
            FogOfWarMapTexture.filterMode = FilterMode.Bilinear;
            FogOfWarMapTexture.wrapMode = TextureWrapMode.Clamp;
            
            // World-space offset that moves the minimum tile index to the edge of the margin. E.g.
            // a minimum tile X of -5, a margin of 10 and 2 units per tile give (5 + 10) * 2 = 30.
            FogOfWarMapTextureOffset = new Vector2(-TerrainGridController.GetMinTileIndexX + MarginPixels, -TerrainGridController.GetMinTileIndexY + MarginPixels) * UnitsPerTile;

            foreach (var material in FogOfWarMaterials)
            {
                material.SetVector(ShaderPropertyIDs.MapOffset, FogOfWarMapTextureOffset);

                material.SetTexture(ShaderPropertyIDs.FogOfWarMapTexture, GetFogOfWarMapTexture());
                // The texture scale is set to the pixel dimensions rather than a tiling factor.
                material.SetTextureScale(ShaderPropertyIDs.FogOfWarMapTexture, new Vector2(FogOfWarMapTextureSize.x, FogOfWarMapTextureSize.y));
            }
            
            // Integer division trims to whole sections. With 32 tiles per section, 220 x 170
            // pixels become 6 x 5 sections, so the cache holds 192 x 160 = 30,720 colors.
            SectionsCountInMap = FogOfWarMapTextureSize / TilesCountPerSection;
            TilesCountInMap = SectionsCountInMap * TilesCountPerSection;

            int _fogOfWarMapTextureArrayCacheSize = TilesCountInMap.x * TilesCountInMap.y;
            FogOfWarMapTextureArrayCache = new Color[_fogOfWarMapTextureArrayCacheSize];
            // Order matters: ClearInteractionPixels needs both the new cache and the texture, and
            // the inverted bounds must be in place before tiles report changes.
            ResetChangeIndexes();

            ClearInteractionPixels(forceAll: true);

            // Pushes every tile's current visibility into the cache. This grows the dirty
            // rectangle and sets the flag, so the next OnLateUpdate uploads the result.
            foreach (PCTerrainGridSectionController section in TerrainGridController.TerrainSections)
            {
                PCTerrainGridTile[,] tiles = section.Tiles;
                int maxX = tiles.GetUpperBound(0);
                int maxY = tiles.GetUpperBound(1);

                for (int col = tiles.GetLowerBound(0); col <= maxX; col++)
                {
                    for (int row = tiles.GetLowerBound(1); row <= maxY; row++)
                    {
                        var tile = tiles[col, row];
                        OnTileVisibilityChanged(tile, tile.CurrentVisibility);
                    }
                }
            }
        }

        public void ApplyFogToWaterMaterials()
        {
            Texture fogOfWarMapTexture = GetFogOfWarMapTexture();
            // Passes the same texture, offset and pixel size that the fog materials received in
            // Initialize.
            ApplyFogToWaterMaterials(fogOfWarMapTexture, FogOfWarMapTextureOffset, new Vector2(FogOfWarMapTextureSize.x, FogOfWarMapTextureSize.y), true);
        }

        /// <summary>
        /// Applies to the water controller's runtime materials, the water manager's materials and
        /// the optional reflection material. With active false, the offset and scale are still set
        /// but the texture is unbound. Afterwards the reflection color is taken from the first fog
        /// material's color property.
        /// </summary>
        private void ApplyFogToWaterMaterials(Texture texture, Vector2 offset, Vector2 size, bool active = true)
        {
            List<Material> worldWaterMaterials = PCWaterController.AllRuntimeWaterMaterials;

            foreach (var material in worldWaterMaterials)
            {
                ApplyFogToWaterMaterial(material, texture, offset, size, active);
            }

            List<Material> terrainWaterMaterials = (TerrainGridController.WaterManager as PCWaterManager).WaterMaterials;

            foreach (var material in terrainWaterMaterials)
            {
                ApplyFogToWaterMaterial(material, texture, offset, size, active);
            }

            Material reflectionMaterial = FogOfWarReflectionMaterial;
            if (reflectionMaterial)
            {
                ApplyFogToWaterMaterial(reflectionMaterial, texture, offset, size, active);
            }


            UpdateFogColorInMaterials(FogOfWarMaterials.FirstOrDefault().GetColor(ShaderPropertyIDs.Color));
        }

        private void ApplyFogToWaterMaterial(Material targetMaterial, Texture texture, Vector2 offset, Vector2 size, bool active = true)
        {
            targetMaterial.SetVector(ShaderPropertyIDs.FogOfWarMapTextureOffset, offset);
            targetMaterial.SetTexture(ShaderPropertyIDs.FogOfWarMapTexture, active ? texture : null);
            targetMaterial.SetTextureScale(ShaderPropertyIDs.FogOfWarMapTexture, size);
        }

        /// <summary>
        /// Only the reflection material receives this color; the fog materials get theirs through
        /// FadeToTargetSettings.
        /// </summary>
        private void UpdateFogColorInMaterials(Color color)
        {
            Material reflectionMaterial = FogOfWarReflectionMaterial;
            if (reflectionMaterial)
            {
                reflectionMaterial.SetColor(ShaderPropertyIDs.FogOfWarColor, color);
            }
        }

        /// <summary>
        /// Gathers the encampment and all storage buildings, with the set dropping duplicates, and
        /// returns early if there are none. Around each building it reveals the tiles within the
        /// starting view range, skipping tiles whose nonzero region differs from the region of the
        /// building's center tile.
        /// </summary>
        public void RevealStartingTiles()
        {
            var displayableStructures = new HashSet<PCBuildingInstance>();

            if (BuildingManager.GetState().CreatedStructures.EncampmentInstance)
            {
                displayableStructures.Add(BuildingManager.GetState().CreatedStructures.EncampmentInstance);
            }

            displayableStructures.AddRange(BuildingManager.GetState().CreatedStructures.StorageBuildingInstances);

            if (displayableStructures.IsNullOrEmpty())
            {
                return;
            }

            var terrainGridController = PCTerrainGridController.Instance;

            foreach (var structureBuilding in displayableStructures)
            {
                if (!structureBuilding)
                {
                    continue;
                }

                var structureInstance = structureBuilding.GetStructureInstance();
                var gridCoords = structureInstance.GridCoords;

                List<PCTerrainGridTile> tilesInRange = terrainGridController.GetTilesInRangeCollection(Defaults.Data.StartingViewRange, gridCoords).ToList();


                int availabilityID = structureInstance.CenterTile.RegionAvailabilityID;

                // Walks backward so that RemoveAt doesn't shift entries not yet checked. Tiles
                // with region ID 0 are always kept.
                for (int i = tilesInRange.Count - 1; i >= 0; i--)
                {
                    if (tilesInRange[i].RegionAvailabilityID != 0 && tilesInRange[i].RegionAvailabilityID != availabilityID)
                    {
                        tilesInRange.RemoveAt(i);
                    }
                }

                foreach (var tile in tilesInRange)
                {
                    tile.VisibilityController.QuickReveal(true);
                    tile.VisibilityController.QuickReveal(false);
                }
            }
        }

        /// <summary>
        /// Drops the cache and the pending-upload flag, destroys the Texture2D and unbinds it from
        /// the fog materials, then releases and destroys the RenderTexture. Water and reflection
        /// materials keep whatever texture binding they had.
        /// </summary>
        private void RemoveFogTexture()
        {
            FogOfWarMapTextureArrayCache = null;
            FogOfWarMapTextureReadyToApply = false;

            if (FogOfWarMapTexture)
            {
                Object.DestroyImmediate(FogOfWarMapTexture);
                foreach (var material in FogOfWarMaterials)
                {
                    material.SetTexture(ShaderPropertyIDs.FogOfWarMapTexture, null);
                }
            }

            if (FogOfWarMapRT)
            {
                FogOfWarMapRT.Release();
                Object.DestroyImmediate(FogOfWarMapRT);
            }
        }


        private void OnApplicationQuit()
        {
            RemoveFogTexture();
            // Leaves the fog materials holding day-phase settings at full blend when the
            // application quits.
            ResetDayPhase(EDayPhase.Day);
        }

        private void ResetChangeIndexes()
        {
            ChangeIndexMinX = int.MaxValue;
            ChangeIndexMinY = int.MaxValue;
            ChangeIndexMaxX = int.MinValue;
            ChangeIndexMaxY = int.MinValue;
        }


        /// <summary>
        /// Grows the dirty rectangle to include the tile, then encodes its state in the cache.
        /// Revealed and visible tiles get fixed colors; hidden tiles get a red intensity from two
        /// height terms measured against the shallow water level. E.g. at height 5 above water,
        /// with ground limit 10 and factor 0.5, the ground term is 0.5 * (1 - 0.5²) = 0.375; with
        /// water limit 10 and factor 0.3, the water term is 0.3 * (1 - 0.5²) = 0.225, for 0.6 in
        /// total.
        /// </summary>
        public void OnTileVisibilityChanged(PCTerrainGridTile targetTile, PCTerrainGridTileVisibilityController.Visibility visibility)
        {
            var Index_X = targetTile.FixedIndex_X;
            var Index_Y = targetTile.FixedIndex_Y;

            if (Index_X < ChangeIndexMinX)
            {
                ChangeIndexMinX = Index_X;
            }

            if (Index_X > ChangeIndexMaxX)
            {
                ChangeIndexMaxX = Index_X;
            }

            if (Index_Y < ChangeIndexMinY)
            {
                ChangeIndexMinY = Index_Y;
            }

            if (Index_Y > ChangeIndexMaxY)
            {
                ChangeIndexMaxY = Index_Y;
            }

            // little boost on grounds
            Color newColor = HiddenColor;

            switch (visibility)
            {
                case PCTerrainGridTileVisibilityController.Visibility.Revealed:
                    newColor = RevealedColor;
                    break;
                case PCTerrainGridTileVisibilityController.Visibility.Visible:
                    newColor = VisibleColor;
                    break;
                default:
                    float intensity = 0;

                    if (ReduceIntensityOnTheGrounds > 0)
                    {
                        // The ground term grows with height above water: it is 0 at or below the
                        // water level and reaches the full ReduceIntensityOnTheGrounds at
                        // MaxGroundsHeightToReduceIntensity and above.
                        float distanceFromWaterLevel = 1 - Mathf.Clamp01((targetTile.GroundHeight - TerrainGridController.WaterManager.ShallowWaterLevel) / MaxGroundsHeightToReduceIntensity);
                        distanceFromWaterLevel *= distanceFromWaterLevel;
                        intensity += ReduceIntensityOnTheGrounds * (1 - distanceFromWaterLevel);
                    }

                    if (ReduceIntensityOnWater > 0)
                    {
                        // The water term does the reverse: it is the full ReduceIntensityOnWater
                        // at or below the water level and fades to 0 at
                        // MaxAboveWaterHeightToReduceIntensity.
                        float distanceFromWaterLevel = Mathf.Clamp01((targetTile.GroundHeight - TerrainGridController.WaterManager.ShallowWaterLevel) / MaxAboveWaterHeightToReduceIntensity);
                        distanceFromWaterLevel *= distanceFromWaterLevel;
                        intensity += ReduceIntensityOnWater * (1 - distanceFromWaterLevel);
                    }

                    // The sum is clamped to 0..1. E.g. at or below the water level only the water
                    // term counts, giving 0.3 with the field defaults.
                    newColor.r = Mathf.Clamp01(intensity);
                    break;
            }


            // occlusion
            newColor.b = targetTile.GroundHeight * TerrainGridController.TerrainHeightForDeltaMultiplier;

            //Apply changes
            FogOfWarMapTextureArrayCache[Index_Y * TilesCountInMap.x + Index_X] = newColor;

            // Every call marks the map for upload, even if the color didn't change.
            FogOfWarMapTextureReadyToApply = true;
        }

        /// <summary>
        /// Skips everything until the game is ready and while it is disposing. When the object is
        /// active, it fades the phase settings and updates shader time. If any tile changed, it
        /// then writes the dirty rectangle, uploads the texture, blits it into the RenderTexture
        /// and resets the dirty state, in that order, since each step uses the previous one's
        /// result. The resolution check runs even when the object is inactive.
        /// </summary>
        public void OnLateUpdate()
        {
            if (!GameManager.IsGameReadyToPlay() || GameManager.IsGameDisposing())
            {
                return;
            }

            if (gameObject.activeSelf)
            {

                UpdateFadeToTargetSettings();
                UpdateMaterial();

                if (FogOfWarMapTextureReadyToApply)
                {
                    SetPixelsFromCacheToTextureBeforeApply();
                    FogOfWarMapTexture.Apply();
                    CopyTextureToRT();
                    OnFogOfWarMapTextureApplied();
                }
            }

            if (ScreenResolution.x != Screen.width || ScreenResolution.y != Screen.height)
            {
                ScreenResolution.x = Screen.width;
                ScreenResolution.y = Screen.height;
                OnScreenResolutionChanged();
            }
        }

        private void UpdateMaterial()
        {
            foreach (var material in FogOfWarMaterials)
            {
                material.SetFloat(ShaderPropertyIDs.TimeValue, Time.time); // for shaders
            }
        }

        /// <summary>
        /// Reads the count from the first fog material only, rounding the stored float.
        /// </summary>
        public int GetRenderingSamplesCount()
        {
            return Mathf.RoundToInt(FogOfWarMaterials[0].GetFloat(ShaderPropertyIDs.Samples));
        }

        public void SetRenderingSamplesCount(int samples)
        {
            // Counts of 1 or less are logged and replaced by MaxSamples (40).
            if (samples <= 1)
            {
                Debug.LogWarning($"Wrong OriginalFogOfWarSamples: {samples}");
                samples = MaxSamples;
            }

            FogOfWarMaterials.ForEach((Material material) =>
            {
                material.SetFloat(ShaderPropertyIDs.Samples, samples);
            });
        }

        public void SetAnimationEnabled(bool value)
        {
            FogOfWarMaterials.ForEach((Material material) =>
            {
                // Disabling sets the multiplier to 0.01 rather than 0.
                material.SetFloat(ShaderPropertyIDs.AnimationSpeedMultiplier, value ? 1f : 0.01f);
            });
        }


        void OnScreenResolutionChanged()
        {
            // Threshold on total pixel count: 2560 x 1440 = 3,686,400 counts as big, while 1920 x
            // 1080 does not.
            bool IsBigRes = ScreenResolution.x * ScreenResolution.y > 3000000; // 1920x1080 = 2,073,600 
            SetLowResolutionRenderingPass(IsBigRes);
        }

        /// <summary>
        /// Caches each material's render queue on first use, then writes that queue back together
        /// with fixed values for render queue type, alpha source blend and the half-resolution
        /// flag.
        /// </summary>
        public void SetLowResolutionRenderingPass(bool lowResolutionEnabled)
        {
            if (DefaultRenderQueuePerFOWMaterial.IsNullOrEmpty())
            {
                DefaultRenderQueuePerFOWMaterial = new Dictionary<Material, int>();

                foreach (Material material in FogOfWarMaterials)
                {
                    if (!DefaultRenderQueuePerFOWMaterial.ContainsKey(material))
                    {
                        DefaultRenderQueuePerFOWMaterial.Add(material, material.renderQueue);
                    }
                }
            }

            foreach (Material material in FogOfWarMaterials)
            {
                material.renderQueue = DefaultRenderQueuePerFOWMaterial[material];
                material.SetFloat(ShaderPropertyIDs.RenderQueueType, 4);
                material.SetFloat(ShaderPropertyIDs.AlphaSrcBlend, 1);
                material.SetFloat(ShaderPropertyIDs.HalfResolutionEnabled, 0);
            }
        }

        /// <summary>
        /// Clears the flag and inverts the bounds, so the next change starts a fresh rectangle.
        /// </summary>
        private void OnFogOfWarMapTextureApplied()
        {
            FogOfWarMapTextureReadyToApply = false;
            ResetChangeIndexes();
        }

        /// <summary>
        /// Shifts the old target percentage into current and samples the new one, so the per-frame
        /// interpolation always runs between the last two ticks.
        /// </summary>
        public void OnTick(int tickFrequency)
        {
            CurrentPercentage = TargetPercentage;
            TargetPercentage = DayPhaseSettingsManager.CurrentPhasePercentage();
        }

        /// <summary>
        /// Targets the phase after currentPhase and takes current settings from the phase before
        /// that target. The percentages restart at 0, heading toward the present phase percentage,
        /// and the fade is applied at once. Nothing changes if the target phase has no fog
        /// settings.
        /// </summary>
        private void OnPhaseChanged(EDayPhase currentPhase)
        {
            var phaseTarget = PCDayPhaseSettingsManager.GetPhaseAfterTarget(currentPhase);
            var progress = DayPhaseSettingsManager;

            DayPhaseFogOfWarSettingsData settingsData;
            if (progress.GetProperFogOfWarSettings(phaseTarget).GetSettingsPerDayPhase().TryGetValue(phaseTarget, out settingsData))
            {
                FixCurrentSettings(phaseTarget);
                ApplySettings(settingsData);

                CurrentPercentage = 0;
                TargetPercentage = DayPhaseSettingsManager.CurrentPhasePercentage();
                UpdateFadeToTargetSettings();
            }
        }


        //So that FOW immediately takes color for given day phase - for example when it is night time or when debug with DayPhaseSlider
        public void SetFadeToTargetPhaseByFactor(EDayPhase targetPhaseType, float factor)
        {
            // Works like a phase change, but fades by the given factor directly instead of using
            // the tick percentages.
            if (DayPhaseSettingsManager.GetProperFogOfWarSettings(targetPhaseType).GetSettingsPerDayPhase().TryGetValue(targetPhaseType, out var settingsData))
            {
                FixCurrentSettings(targetPhaseType);
                ApplySettings(settingsData);
                FadeToTargetSettings(factor);
            }
        }

        private void ResetDayPhase(EDayPhase phase)
        {
            // Uses the same settings as both source and target, so the blend has only one set of
            // values to draw from.
            if (DayPhaseSettingsManager.GetProperFogOfWarSettings(phase).GetSettingsPerDayPhase().TryGetValue(phase, out DayPhaseFogOfWarSettingsData settingsData))
            {
                CurrentPercentage = 0;
                CurrentSettings = settingsData;
                TargetSettings = settingsData;
                FadeToTargetSettings(1);
            }
        }

        private void FixCurrentSettings(EDayPhase targetPhase)
        {
            var phaseBeforeTarget = PCDayPhaseSettingsManager.GetPhaseBeforeTarget(targetPhase);

            // If the preceding phase has no settings, CurrentSettings keeps its previous value.
            if (DayPhaseSettingsManager.GetProperFogOfWarSettings(phaseBeforeTarget).GetSettingsPerDayPhase().TryGetValue(phaseBeforeTarget, out DayPhaseFogOfWarSettingsData settingsData))
                CurrentSettings = settingsData;
        }


        private void ApplySettings(DayPhaseFogOfWarSettingsData targetSettings)
        {
            // A first-ever call has no source settings, so defaults are created: an empty
            // gradient, 0.4 cloud shadow and specular opacity, and specular strength 10.
            if (CurrentSettings == null)
            {
                CurrentSettings = new DayPhaseFogOfWarSettingsData();
                CurrentSettings.FogColor = new Gradient();
                CurrentSettings.CloudsShadowOpacity = 0.4f; // 0.4f
                CurrentSettings.SpecularOpacity = 0.4f;
                CurrentSettings.SpecularStrength = 10;
            }

            TargetSettings = targetSettings;
        }

        private void UpdateFadeToTargetSettings()
        {
            // Blends the last two tick percentages by the time manager's tick delta; e.g. 0.2 and
            // 0.3 with a delta of 0.5 give a factor of 0.25.
            FadeToTargetSettings(Mathf.Lerp(CurrentPercentage, TargetPercentage, TimeManager.GetCurrentTickDelta()));
        }

        /// <summary>
        /// Writes blended values only for parameters whose flag is set in the current settings. The
        /// factor passes through the current settings' transition curve when TransitionToNext is
        /// set. The fog color is the current gradient at the raw factor, blended toward the start
        /// of the target gradient.
        /// </summary>
        private void FadeToTargetSettings(float factor)
        {
            if (CurrentSettings == null || TargetSettings == null)
            {
                return;
            }

            var paramsData = CurrentSettings.Parameters;
            float factorAfterCurve = paramsData.TransitionToNext ? CurrentSettings.TransitionToNextCurve.Evaluate(factor) : factor;

            Color previousColorValue = Color.white;

            if (paramsData.FogColor)
            {
                var fogColor = CurrentSettings.FogColor.Evaluate(factor);
                Color nextColor = TargetSettings.FogColor.Evaluate(0);
                var interpolatedColorValue = Color.Lerp(fogColor, nextColor, factorAfterCurve);
                previousColorValue = interpolatedColorValue;
                UpdateFogColorInMaterials(previousColorValue);
            }
            else
            {
                // Without a fog color parameter, the reflection material copies the color of the
                // first color-target material.
                UpdateFogColorInMaterials(FogOfWarMaterialsToApplyColor.FirstOrDefault().GetColor(ShaderPropertyIDs.Color));
            }

            foreach (var material in FogOfWarMaterialsToApplyColor)
            {
                if (paramsData.Threshold)
                {
                    material.SetFloat(ShaderPropertyIDs.Threshold, Mathf.Lerp(CurrentSettings.Threshold, TargetSettings.Threshold, factorAfterCurve));
                }

                if (paramsData.Multiplier)
                {
                    material.SetFloat(ShaderPropertyIDs.Multiplier, Mathf.Lerp(CurrentSettings.Multiplier, TargetSettings.Multiplier, factorAfterCurve));
                }

                if (paramsData.FogColor)
                {
                    material.SetColor(ShaderPropertyIDs.Color, previousColorValue);
                }

                if (paramsData.CloudsShadowOpacity)
                {
                    material.SetFloat(ShaderPropertyIDs.CloudsShadowOpacity, Mathf.Lerp(CurrentSettings.CloudsShadowOpacity, TargetSettings.CloudsShadowOpacity, factorAfterCurve));
                }

                if (paramsData.SpecularOpacity)
                {
                    material.SetFloat(ShaderPropertyIDs.SpecularOpacity, Mathf.Lerp(CurrentSettings.SpecularOpacity, TargetSettings.SpecularOpacity, factorAfterCurve));
                }

                if (paramsData.SpecularStrength)
                {
                    material.SetFloat(ShaderPropertyIDs.SpecularStrength, Mathf.Lerp(CurrentSettings.SpecularStrength, TargetSettings.SpecularStrength, factorAfterCurve));
                }
            }
        }

        /// <summary>
        /// Clamps the dirty rectangle to the cache. It then either writes the whole cache, or
        /// copies the rectangle row by row into a reusable buffer for one SetPixels call at the
        /// rectangle's position shifted by the margin. E.g. changes at (3,4) and (7,5) give a 5 x 2
        /// block of 10 colors placed at (13,14).
        /// </summary>
        private void SetPixelsFromCacheToTextureBeforeApply()
        {
            ChangeIndexMinX = Mathf.Clamp(ChangeIndexMinX, 0, TilesCountInMap.x);
            ChangeIndexMinY = Mathf.Clamp(ChangeIndexMinY, 0, TilesCountInMap.y);
            ChangeIndexMaxX = Mathf.Clamp(ChangeIndexMaxX, 0, TilesCountInMap.x);
            ChangeIndexMaxY = Mathf.Clamp(ChangeIndexMaxY, 0, TilesCountInMap.y);

            int changedTilesContX = ChangeIndexMaxX - ChangeIndexMinX + 1;
            int changedTilesCountY = ChangeIndexMaxY - ChangeIndexMinY + 1;

            // When the rectangle spans the whole cache, the cache is written directly and the
            // buffer copy is skipped.
            if (changedTilesContX == TilesCountInMap.x && changedTilesCountY == TilesCountInMap.y)
            {
                FogOfWarMapTexture.SetPixels(MarginPixels, MarginPixels, TilesCountInMap.x, TilesCountInMap.y, FogOfWarMapTextureArrayCache);
                return;
            }

            int bufferSize = changedTilesContX * changedTilesCountY;

            // The buffer only grows, and gets 50,000 spare entries to limit reallocations.
            if (ColorBufferToApply.Length < bufferSize)
            {
                ColorBufferToApply = new Color[bufferSize + 50000]; 
            }

            for (int y = 0; y < changedTilesCountY; y++)
            {
                int bufferIndexStartOffsetY = y * changedTilesContX;
                int arrayIndexStartOffsetY = (ChangeIndexMinY + y) * TilesCountInMap.x;

                for (int x = 0; x < changedTilesContX; x++)
                {
                    var newColor = FogOfWarMapTextureArrayCache[arrayIndexStartOffsetY + ChangeIndexMinX + x];
                    ColorBufferToApply[bufferIndexStartOffsetY + x] = newColor;
                }
            }

            FogOfWarMapTexture.SetPixels(ChangeIndexMinX + MarginPixels, ChangeIndexMinY + MarginPixels, changedTilesContX, changedTilesCountY, ColorBufferToApply);
        }

        private void CopyTextureToRT()
        {
            if (!FogOfWarMapRT)
            {
                return;
            }

            // GenerateMips is required here because the RenderTexture has automatic mip generation
            // turned off.
            Graphics.Blit(FogOfWarMapTexture, FogOfWarMapRT);
            FogOfWarMapRT.GenerateMips();
        }


        /// <summary>
        /// With forceAll, fills the cache with HiddenColor, and fills every texture pixel, margins
        /// included, with HiddenColor whose red channel is ReduceIntensityOnWater.
        /// </summary>
        private void ClearInteractionPixels(bool forceAll = false, bool first = false)
        {
            if (forceAll)
            {
                Color col = HiddenColor;
                col.r = ReduceIntensityOnWater;
                ArrayExtensions.Fill(FogOfWarMapTextureArrayCache, HiddenColor);
                Color[] tempC = FogOfWarMapTexture.GetPixels();
                ArrayExtensions.Fill(tempC, col);
                FogOfWarMapTexture.SetPixels(tempC);
            }
        }

        /// <summary>
        /// Reused between uploads so no array is allocated per frame;
        /// SetPixelsFromCacheToTextureBeforeApply enlarges it when needed.
        /// </summary>
        private Color[] ColorBufferToApply = new Color[50000];
    }
}
