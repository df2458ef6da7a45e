/*
 * Keeps a per-tile mask texture that marks roads and buildings on the terrain grid, and feeds it
 * to a set of materials together with hover, selection and deconstruction-mode state. Initialize
 * must run before OnLateUpdate. It builds a CPU color cache, a Texture2D and, where the platform
 * can copy textures into render textures, a RenderTexture, then subscribes to every tile's content
 * changes. Each change recolors one cache entry and widens a dirty rectangle. OnLateUpdate, called
 * from outside, uploads just that rectangle, applies the texture, blits it to the RenderTexture
 * and clears the dirty state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.TerrainGrid
{
    public class PCTerrainGridRoadsDrawerController : MonoBehaviour
    {
        [SerializeField]
        [Inject]
        private PCTerrainGridManager TerrainGridManager;
        [SerializeField]
        [Inject]
        private IGameManager GameManager;
        [Inject]
        private PCBuildingManager BuildingManager;
        [Inject]
        private Logistics.PCLogisticManager LogisticManager;
        [Inject]
        private PCDefaults Defaults;

        [SerializeField]
        private PCTerrainGridController TerrainGridController;

        /// <summary>
        /// Every material here receives the map texture, its offset and scale, the highlight and
        /// selection positions, and the deconstruction flag.
        /// </summary>
        [SerializeField]
        public List<Material> RoadPathsDrawerMaterials;
        [HideInInspector]
        public Texture2D RoadPathsDrawerMapTexture;
        [HideInInspector]
        public RenderTexture RoadPathsDrawerMapRT;
        /// <summary>
        /// One color per tile, row-major with width TilesCountInMap.x.
        /// SetPixelsFromCacheToTextureBeforeApply copies from here into the texture.
        /// </summary>
        [NonSerialized]
        public Color[] RoadPathsDrawerTextureArrayCache;
        /// <summary>
        /// Set when any cache entry changes; OnLateUpdate uploads only while it is true.
        /// </summary>
        private bool RoadPathsDrawerMapTextureReadyToApply;

        private int TilesCountPerSection;
        public int MaxRoadPathsDrawerMapTextureSize { get; private set; } = 4096;
        [HideInInspector]
        public Vector2Int RoadPathsDrawerMapTextureSize { get; private set; }
        /// <summary>
        /// Empty border of this many pixels on every side, so the texture is the global tile count
        /// plus 20 in each dimension.
        /// </summary>
        private const int MarginPixels = 10;
        private static int TwiceMarginPixels => MarginPixels * 2;
        private static readonly Color DefaultColor = new Color(0, 0, 0, 1);
        /// <summary>
        /// Red marks a road and green a building; the RenderTexture format keeps only these two
        /// channels.
        /// </summary>
        private static readonly Color SimplePathColor = new Color(1f, 0, 0, 1);
        private static readonly Color SimpleBuildingColor = new Color(0, 1f, 0, 1);
        /// <summary>
        /// Inclusive tile-index bounds of the cache entries changed since the last upload. They are
        /// reset to int.MaxValue and int.MinValue so the first change sets both ends.
        /// </summary>
        private Vector2Int ChangeIndexMin;
        private Vector2Int ChangeIndexMax;
        
        /// <summary>
        /// Set in Initialize as the texture size rounded down to whole sections. Example: 128 tiles
        /// per section and a 276-pixel texture give 2 sections and 256 tiles.
        /// </summary>
        private Vector2Int SectionsCountInMap = Vector2Int.zero;
        private Vector2Int TilesCountInMap = Vector2Int.zero;
        
        /// <summary>
        /// Prefers the RenderTexture when it exists; Unity's object truth test is also false for
        /// destroyed textures.
        /// </summary>
        public Texture GetRoadPathsDrawerMapTexture()
        {
            return RoadPathsDrawerMapRT ? RoadPathsDrawerMapRT : RoadPathsDrawerMapTexture;
        }

        public enum EMaskType
        {
            None = 0,
            Road = 1,
            Building = 2,
        }

        /// <summary>
        /// Last tiles whose positions were pushed to the materials; comparing against them each
        /// call lets the materials change only when a tile does.
        /// </summary>
        private PCTerrainGridTile HighlightedTile;
        private PCTerrainGridTile SelectedTile;

        private int TerrainSize => TerrainGridManager.TerrainSize;
        private int UnitsPerTile => TerrainGridManager.UnitsPerTile;


        private void Awake()
        {

        }

        private void OnEnable()
        {

        }

        private void OnDisable()
        {

        }

        /// <summary>
        /// Does nothing outside play mode. Otherwise it either waits for the game-ready event or
        /// runs the ready handler at once.
        /// </summary>
        private void Start()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            if (!GameManager.IsGameReadyToPlay())
            {
                GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
                return;
            }
            OnGameReadyToPlay();
        }

        private void OnGameReadyToPlay()
        {
            // Detaches the ready handler if it came from the event, so a later event does not run
            // it again.
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);

            LogisticManager.EventRoadDeconstructionModeChanged += OnDeconstructionModeChanged;
            // Pushes the current mode right away so the materials match it before the first change
            // event.
            OnDeconstructionModeChanged(LogisticManager.IsRoadDeconstructionModeEnabled);
        }

        /// <summary>
        /// Textures are released first; the null checks guard against injected managers that are
        /// null.
        /// </summary>
        public void OnDestroy()
        {
            RemoveMaskTextures();

            if (GameManager != null)
            {
                GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
            }

            if (LogisticManager != null)
            {
                LogisticManager.EventRoadDeconstructionModeChanged -= OnDeconstructionModeChanged;
            }
        }

        /// <summary>
        /// Requires the injected managers and TerrainGridController, and must run before
        /// OnLateUpdate, because the textures and the cache are created here.
        /// </summary>
        public void Initialize()
        {
            TilesCountPerSection = TerrainSize / UnitsPerTile;

            RoadPathsDrawerMapTextureSize = new Vector2Int(TerrainGridController.GetGlobalTilesCountX + TwiceMarginPixels, TerrainGridController.GetGlobalTilesCountY + TwiceMarginPixels);
            // An oversized map is only logged, and creation continues at that size.
            if (RoadPathsDrawerMapTextureSize.x > MaxRoadPathsDrawerMapTextureSize || RoadPathsDrawerMapTextureSize.y > MaxRoadPathsDrawerMapTextureSize)
            {
                Debug.LogError($"{nameof(RoadPathsDrawerMapTextureSize)}({RoadPathsDrawerMapTextureSize}) > {nameof(MaxRoadPathsDrawerMapTextureSize)}({MaxRoadPathsDrawerMapTextureSize})");
            }

            // The RenderTexture exists only when the platform can copy a texture into one; without
            // it, the Texture2D is sampled directly.
            if ((SystemInfo.copyTextureSupport & CopyTextureSupport.TextureToRT) == CopyTextureSupport.TextureToRT)
            {
                RoadPathsDrawerMapRT = new RenderTexture(RoadPathsDrawerMapTextureSize.x, RoadPathsDrawerMapTextureSize.y, 1, RenderTextureFormat.RG16);
                RoadPathsDrawerMapRT.name = "RoadPathsDrawerMap";
                RoadPathsDrawerMapRT.filterMode = FilterMode.Bilinear;
                RoadPathsDrawerMapRT.wrapMode = TextureWrapMode.Clamp;
                RoadPathsDrawerMapRT.autoGenerateMips = false;
                // Mips are enabled but not generated automatically; CopyTextureToRT generates them
                // after each blit.
                RoadPathsDrawerMapRT.useMipMap = true;
                RoadPathsDrawerMapRT.anisoLevel = 0;
            }

            // The fourth Texture2D argument is the mip-chain flag, so the CPU texture carries mips
            // only when there is no RenderTexture.
            var linear = RoadPathsDrawerMapRT ? false : true;
            RoadPathsDrawerMapTexture = new Texture2D(RoadPathsDrawerMapTextureSize.x, RoadPathsDrawerMapTextureSize.y, TextureFormat.RGBAFloat, linear);
            RoadPathsDrawerMapTexture.name = "RoadPathsDrawerMap";
            RoadPathsDrawerMapTexture.filterMode = FilterMode.Bilinear;
            RoadPathsDrawerMapTexture.wrapMode = TextureWrapMode.Clamp;
            RoadPathsDrawerMapTexture.anisoLevel = 0;

            // World-unit offset that maps the lowest tile index minus the margin to texture
            // coordinate zero; mapSize is the texture's extent in world units.
            Vector2 mapOffset = new Vector2((-TerrainGridController.GetMinTileIndexX + MarginPixels) * UnitsPerTile, (-TerrainGridController.GetMinTileIndexY + MarginPixels) * UnitsPerTile);
            Vector2 mapSize = new Vector2((TerrainGridController.GetGlobalTilesCountX + 2 * MarginPixels) * UnitsPerTile, (TerrainGridController.GetGlobalTilesCountY + 2 * MarginPixels) * UnitsPerTile);

            foreach (var mat in RoadPathsDrawerMaterials)
            {
                mat.SetVector(ShaderPropertyIDs.MapOffset, mapOffset);
                mat.SetTexture(ShaderPropertyIDs.PathsMapTexture, GetRoadPathsDrawerMapTexture());
                // The scale is the texture size in pixels, converted to a Vector2.
                mat.SetTextureScale(ShaderPropertyIDs.PathsMapTexture, RoadPathsDrawerMapTextureSize);
            }
            
            // Integer division truncates, so the margin and any partial section beyond whole
            // sections are left out of the cache.
            SectionsCountInMap = RoadPathsDrawerMapTextureSize / TilesCountPerSection;
            TilesCountInMap = SectionsCountInMap * TilesCountPerSection;
            int arrayLength = TilesCountInMap.x * TilesCountInMap.y;
            RoadPathsDrawerTextureArrayCache = new Color[arrayLength];
            for (int i = 0; i < arrayLength; i++)
            {
                RoadPathsDrawerTextureArrayCache[i] = DefaultColor;
            }

            // The dirty rectangle starts empty. ClearInteractionPixels then writes the default
            // color to the whole texture, margins included, and copies it to the RenderTexture.
            ResetChangeIndexes();
            ClearInteractionPixels(true);

            foreach (PCTerrainGridSectionController sectionGrid in TerrainGridController.TerrainSections)
            {
                sectionGrid.TrySetOnTileObjectsMaskToGrassEffect(GetRoadPathsDrawerMapTexture(), mapOffset, mapSize);
                PCTerrainGridTile[,] tiles = sectionGrid.Tiles;
                int maxIndexX = tiles.GetUpperBound(0);
                int maxIndexY = tiles.GetUpperBound(1);
                for (int x = tiles.GetLowerBound(0); x <= maxIndexX; x++)
                {
                    for (int y = tiles.GetLowerBound(1); y <= maxIndexY; y++)
                    {
                        PCTerrainGridTile tile = tiles[x, y];
                        // The direct handler call seeds the cache entry for this tile and marks
                        // the first upload.
                        tile.EventContentChanged += OnTileContentChanged;
                        OnTileContentChanged(tile);
                    }
                }
            }
        }

        /// <summary>
        /// Called from OnDestroy and OnApplicationQuit; a second call finds the textures destroyed
        /// and skips them. Materials lose their texture only when the Texture2D existed.
        /// </summary>
        private void RemoveMaskTextures()
        {
            RoadPathsDrawerTextureArrayCache = null;
            RoadPathsDrawerMapTextureReadyToApply = false;

            if (RoadPathsDrawerMapTexture)
            {
                DestroyImmediate(RoadPathsDrawerMapTexture);

                foreach (var mat in RoadPathsDrawerMaterials)
                {
                    mat.SetTexture(ShaderPropertyIDs.PathsMapTexture, null);
                }
            }

            if (RoadPathsDrawerMapRT)
            {
                RoadPathsDrawerMapRT.Release();
                DestroyImmediate(RoadPathsDrawerMapRT);
            }
        }

        private void OnApplicationQuit()
        {
            RemoveMaskTextures();
        }

        private void ResetChangeIndexes()
        {
            ChangeIndexMin = new Vector2Int(int.MaxValue, int.MaxValue);
            ChangeIndexMax = new Vector2Int(int.MinValue, int.MinValue);
        }

        private void OnTileContentChanged(PCTerrainGridTile targetTile)
        {
            TrySetRoadPathAtTile(targetTile, true, 1);
        }

        /// <summary>
        /// When active is false, or the tile has no visible road or building, the plain default
        /// color is written; factor scales only rgb.
        /// </summary>
        public void TrySetRoadPathAtTile(PCTerrainGridTile targetTile, bool active, float factor)
        {
            if (active)
            {
                EMaskType hasRoad = CheckTileHasVisibleObject(targetTile);
                if (hasRoad > EMaskType.None)
                {
                    SetRoadPathAtTile(targetTile, hasRoad, factor);
                    return;
                }
            }

            SetRoadPathAtTile(targetTile, EMaskType.None, factor);
        }

        /// <summary>
        /// Colors add component-wise, alpha included. A road gives (1,0,0,2), and with factor 0.5
        /// it gives (0.5,0,0,2). FixedIndex_X and FixedIndex_Y must fall inside the cache
        /// dimensions.
        /// </summary>
        private void SetRoadPathAtTile(PCTerrainGridTile targetTile, EMaskType activeObjectTypes, float factor)
        {
            Color color = DefaultColor;
            if ((activeObjectTypes & EMaskType.Road) == EMaskType.Road)
            {
                color += SimplePathColor;
            }

            if ((activeObjectTypes & EMaskType.Building) == EMaskType.Building)
            {
                color += SimpleBuildingColor;
            }

            color.r *= factor;
            color.g *= factor;
            color.b *= factor;

            int pixelIndexX = targetTile.FixedIndex_X;
            int pixelIndexY = targetTile.FixedIndex_Y;
            int pixelIndex = pixelIndexY * TilesCountInMap.x + pixelIndexX;
            // An unchanged pixel neither grows the dirty rectangle nor triggers an upload.
            if (RoadPathsDrawerTextureArrayCache[pixelIndex] != color)
            {
                if (pixelIndexX < ChangeIndexMin.x) ChangeIndexMin.x = pixelIndexX;
                if (pixelIndexX > ChangeIndexMax.x) ChangeIndexMax.x = pixelIndexX;
                if (pixelIndexY < ChangeIndexMin.y) ChangeIndexMin.y = pixelIndexY;
                if (pixelIndexY > ChangeIndexMax.y) ChangeIndexMax.y = pixelIndexY;
                
                RoadPathsDrawerTextureArrayCache[pixelIndex] = color;
                RoadPathsDrawerMapTextureReadyToApply = true;
            }
        }

        /// <summary>
        /// Takes the current hovered and selected tiles. It returns early until the game is ready,
        /// while the game is disposing, or while this GameObject's own active flag is off.
        /// </summary>
        public void OnLateUpdate(PCTerrainGridTile highlightedTile, PCTerrainGridTile selectedTile)
        {
            if (!GameManager.IsGameReadyToPlay() || GameManager.IsGameDisposing())
            {
                return;
            }

            if (!gameObject.activeSelf)
            {
                return;
            }

            bool needUpdateMaterial = false;
            // Highlight and selection count only on tiles with a visible road; any other tile is
            // treated as no tile.
            if (!CheckTileHasVisibleRoad(highlightedTile))
            {
                highlightedTile = null;
            }

            if (HighlightedTile != highlightedTile)
            {
                HighlightedTile = highlightedTile;
                needUpdateMaterial = true;
            }

            if (!CheckTileHasVisibleRoad(selectedTile))
            {
                selectedTile = null;
            }

            if (SelectedTile != selectedTile)
            {
                SelectedTile = selectedTile;
                needUpdateMaterial = true;
            }

            if (needUpdateMaterial)
            {
                UpdateMaterial();
            }

            // The order matters: cache to pixels, Apply to upload, blit to the RenderTexture, then
            // clear the dirty state.
            if (RoadPathsDrawerMapTextureReadyToApply)
            {
                SetPixelsFromCacheToTextureBeforeApply();
                RoadPathsDrawerMapTexture.Apply();
                CopyTextureToRT();
                OnRoadPathsDrawerMapTextureApplied();
            }
        }

        private void CopyTextureToRT()
        {
            if (!RoadPathsDrawerMapRT)
            {
                return;
            }
            
            // Mips are generated by hand after the blit because autoGenerateMips was turned off.
            Graphics.Blit(RoadPathsDrawerMapTexture, RoadPathsDrawerMapRT);
            RoadPathsDrawerMapRT.GenerateMips();
        }

        public static bool CheckTileHasVisibleRoad(PCTerrainGridTile tile)
        {
            return (CheckTileHasVisibleObject(tile) & EMaskType.Road) == EMaskType.Road;
        }

        /// <summary>
        /// Roads are checked first, so a road tile yields Road or None and never Building.
        /// Platforms give None. A road under construction shows only while it is running with
        /// progress above zero. A finished deconstruction hides both roads and buildings. Only
        /// constructable buildings count, and any other structure gives None.
        /// </summary>
        public static EMaskType CheckTileHasVisibleObject(PCTerrainGridTile tile)
        {
            if (tile != null)
            {
                var structure = tile.Content.GetStructure();
                if (!structure)
                {
                    return EMaskType.None;
                }
                if (structure.WasDisposed())
                {
                    return EMaskType.None;
                }

                var road = structure.GetBuildableArchetype() as Logistics.PCLogisticRoad;
                if (road != null)
                {
                    if (road.IsPlatform())
                    {
                        return EMaskType.None;
                    }
                    
                    var construction = structure.GetStructureContent() as PCConstructionCommand;
                    if (construction != null && (!construction.IsRunning() || construction.GetProductionProgress() <= 0))
                    {
                        return EMaskType.None;
                    }

                    var deconstruction = structure.GetStructureContent() as PCDeconstructionCommand;
                    if (deconstruction != null && deconstruction.IsDeconstructionFinished())
                    {
                        return EMaskType.None;
                    }
                    
                    return EMaskType.Road;
                }

                var buildable = structure.GetBuildableArchetype() as PCBuilding;
                if (buildable != null && buildable.IsConstructable())
                {
                    var deconstruction = structure.GetStructureContent() as PCDeconstructionCommand;
                    if (deconstruction != null && deconstruction.IsDeconstructionFinished())
                    {
                        return EMaskType.None;
                    }
                    
                    return EMaskType.Building;
                }
            }
            
            return EMaskType.None;
        }

        private void UpdateMaterial()
        {
            foreach (var mat in RoadPathsDrawerMaterials)
            {
                // Vector3.zero stands for no highlighted or selected tile.
                mat.SetVector(ShaderPropertyIDs.HighlightPosition, HighlightedTile != null ? HighlightedTile.CenterPosition : Vector3.zero);
                mat.SetVector(ShaderPropertyIDs.SelectionPosition, SelectedTile != null ? SelectedTile.CenterPosition : Vector3.zero);
            }
        }

        private void OnDeconstructionModeChanged(bool active)
        {
            foreach (var mat in RoadPathsDrawerMaterials)
            {
                // The shader flag is a float: 1 when enabled, 0 when disabled.
                mat.SetFloat(ShaderPropertyIDs.DeconstructionModeEnabled, active ? 1 : 0);
            }
        }

        private void OnRoadPathsDrawerMapTextureApplied()
        {
            RoadPathsDrawerMapTextureReadyToApply = false;
            ResetChangeIndexes();
        }
        
        /// <summary>
        /// Bounds are clamped to 0..TilesCountInMap. A rectangle that covers the whole cache is
        /// uploaded in one call; otherwise only the rectangle is copied into a compact buffer.
        /// Example: min (3,4) and max (5,4) give width 3 and height 1. Cache entries 4·W+3 to
        /// 4·W+5, where W is TilesCountInMap.x, go to pixels starting at (13,14).
        /// </summary>
        private void SetPixelsFromCacheToTextureBeforeApply()
        {
            ChangeIndexMin.x = Mathf.Clamp(ChangeIndexMin.x, 0, TilesCountInMap.x);
            ChangeIndexMin.y = Mathf.Clamp(ChangeIndexMin.y, 0, TilesCountInMap.y);
            ChangeIndexMax.x = Mathf.Clamp(ChangeIndexMax.x, 0, TilesCountInMap.x);
            ChangeIndexMax.y = Mathf.Clamp(ChangeIndexMax.y, 0, TilesCountInMap.y);
            
            int width = ChangeIndexMax.x - ChangeIndexMin.x + 1;
            int height = ChangeIndexMax.y - ChangeIndexMin.y + 1;
            
            if (width == TilesCountInMap.x && height == TilesCountInMap.y)
            {
                RoadPathsDrawerMapTexture.SetPixels(MarginPixels, MarginPixels, TilesCountInMap.x, TilesCountInMap.y, RoadPathsDrawerTextureArrayCache);
                return;
            }
            
            int size = width * height;
            
            Color[] buffer = null;
            
            // Copies row by row. Row subYIndex starts at subYIndex·width in the buffer and at (min
            // y + subYIndex)·W + min x in the cache.
            void CreateChangesBuffer()
            {
                buffer = new Color[size];

                int bufferStartIndexY = ChangeIndexMin.y;
                int bufferStartIndexX = ChangeIndexMin.x;

                int indexInBuffer = 0;
                int indexInAll = 0;

                int subYIndex = 0;
                int subXIndex = 0;

                for (subYIndex = 0; subYIndex < height; subYIndex++)
                {
                    indexInBuffer = subYIndex * width;
                    indexInAll = (bufferStartIndexY + subYIndex) * TilesCountInMap.x + bufferStartIndexX;

                    for (subXIndex = 0; subXIndex < width; subXIndex++)
                    {
                        buffer[indexInBuffer + subXIndex] = RoadPathsDrawerTextureArrayCache[indexInAll + subXIndex];
                    }
                }
            }
            
            CreateChangesBuffer();
            // Texture coordinates are shifted by MarginPixels to skip the border.
            RoadPathsDrawerMapTexture.SetPixels(ChangeIndexMin.x + MarginPixels, ChangeIndexMin.y + MarginPixels, width, height, buffer);
        }

        /// <summary>
        /// With forceAll, resets the cache and every texture pixel, margins included, to the
        /// default color, then pushes the result to the GPU and the RenderTexture.
        /// </summary>
        private void ClearInteractionPixels(bool forceAll = false)
        {
            if (forceAll)
            {
                RoadPathsDrawerTextureArrayCache.Fill(DefaultColor);
                var pixels = RoadPathsDrawerMapTexture.GetPixels();
                pixels.Fill(DefaultColor);
                RoadPathsDrawerMapTexture.SetPixels(pixels);
                RoadPathsDrawerMapTexture.Apply();
                CopyTextureToRT();
            }
        }
    }
}
