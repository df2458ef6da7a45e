using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DG.Tweening;
using PC.LevelGenerator;
using PC.WorldView;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.VFX;
using Zenject;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PC.TerrainGrid
{
	[Serializable]
	public class PCTerrainGridSectionController : SerializedMonoBehaviour
	{
		/// <summary>
		/// SubsystemRegistration runs before the first scene loads on each play start, so the
		/// static lock starts false again even when statics survive between play sessions in the
		/// editor.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStaticFieldsOnGameStart()
		{
			DebugTextureClearLock = false;
		}

		// CACHED PROPERTIES FROM MANAGER:
		private PCTerrainGridController TerrainGridController { get; set; }
		[SerializeField] [Inject] private PCTerrainGridManager TerrainGridManager;
		[SerializeField] [Inject] private PCWaterManager WaterManager;
		[SerializeField] [Inject] public IGameManager GameManager;

		public PCTerrainGridController GetTerrainGridController => TerrainGridController;
		public PCTerrainGridManager GetTerrainGridManager => TerrainGridManager;
		/// <summary>
		/// World units covered by one section along each side; divided by UnitsPerTile it gives the
		/// tile count per side, e.g. 256 / 4 = 64.
		/// </summary>
		public int TerrainSize => TerrainGridManager.TerrainSize;
		public int UnitsPerTile => TerrainGridManager.UnitsPerTile;
		[SerializeField] [Inject] private PCTilesDefinitionsManager TilesDefinitionsManager;
		[SerializeField] [Inject] public PCConstructionsRequestsManager ConstructionRequestsManager;

		// COMPONENTS:
		[HideInInspector] public Terrain ThisTerrain;
		private Terrain ThisTerrainDebug;
		/// <summary>
		/// Created only when the terrain still uses the manager's default material and
		/// GridMaterialOnAnotherTerrain is set; in every other case it stays null.
		/// </summary>
		[HideInInspector] public Terrain ThisTerrainCopyForGrid;
		[HideInInspector] public TerrainData ThisTerrainData;
		/// <summary>
		/// Stays 1 until PreInitialize reads alphamapLayers; OnLateUpdate uses it as the third
		/// dimension and byte stride of the splat copy.
		/// </summary>
		[HideInInspector] public int ThisTerrainAlphaMapLayersCount = 1;
		[HideInInspector] public TerrainLayer[] ThisTerrainLayers;

		// RUNTIME EDITION:
		[NonSerialized] public PCTerrainDataBuffer.RuntimeTerrainData ThisTerrainRuntimeData;

		// TILES DATA:
		[NonSerialized] public PCTerrainGridTile[,] Tiles;
		[HideInInspector] public Vector2Int SectionIndex;
		[HideInInspector] public Vector2Int SectionTileIndexOffset;
		/// <summary>
		/// Global tile index of this section's first column, floor(world x / UnitsPerTile);
		/// GetTileByGlobalIndex subtracts it to get a local index.
		/// </summary>
		[HideInInspector] public int SectionTileIndexOffset_X;
		[HideInInspector] public int SectionTileIndexOffset_Y;
		/// <summary>
		/// World X and Z of the terrain origin; the vector's y component holds Z.
		/// </summary>
		[HideInInspector] public Vector2 SectionPositionOffset;
		[HideInInspector] public int TilesCountX;
		[HideInInspector] public int TilesCountY;
		/// <summary>
		/// Pixel error used while the section is revealed; SetDefaultTerrainHeightmapPixelError
		/// replaces it.
		/// </summary>
		private float DefaultTerrainHeightmapPixelError = 7f;
		/// <summary>
		/// SetTerrainAsHidden makes it false during Initialize, and TrySetTerrainAsRevealedByTile
		/// is the only caller in this class that makes it true.
		/// </summary>
		private bool TerrainIsRevealed;

		// GRASS EFFECTS:
		private const string GrassEffectsGroup = "Grass Effects";
		public GameObject GroundGrassEffectObject;
		public GameObject UnderWaterGrassEffectObject;
		public Texture HeightMapTexture;
		public Texture2D GrassMapTexture;
		/// <summary>
		/// SaveTerrainHeightmapToFile sets this to true whenever it takes the terrain's
		/// heightmapTexture.
		/// </summary>
		[field: SerializeField] public bool HeightMapIsRuntimeRenderTexture { get; private set; }

		// WATER ONLY:
		public Texture2D WaterShorelineTexture;
		public bool AllowRegenerateWaterShorelineTexture = true;
		/// <summary>
		/// CreateWater sets this to whether a shoreline texture existed at that moment;
		/// DestroyWater destroys WaterShorelineTexture only when it is false, so a texture present
		/// at CreateWater time is not destroyed here.
		/// </summary>
		private bool TextureFromAsset = true;
		/// <summary>
		/// Non-null after the first successful CreateWater, which makes later CreateWater calls
		/// return false without creating anything.
		/// </summary>
		private GameObject WaterUnderTerrainInstance;
		private MeshRenderer[] WaterUnderTerrainMeshRenderers;
		/// <summary>
		/// Per-section copy of the water prefab's material, so this section's shoreline texture and
		/// offsets do not touch other sections' water.
		/// </summary>
		public Material WaterUnderTerrainMaterial;

		// INTERACTION TEXTURE:
		[HideInInspector] public Texture2D InteractionTexture;
		/// <summary>
		/// One colour per tile in row-major order, index = y * TilesCountX + x, which matches the
		/// block layout SetPixels expects; with 64 tiles per row, tile (3, 2) is entry 131.
		/// </summary>
		[NonSerialized] public Color[] InteractionTextureArrayCache;
		[HideInInspector] public int GlobalInteractionTextureArrayIndex;
		/// <summary>
		/// Set by OnInteractionTextureChanged and by ClearInteractionPixels(true); OnLateUpdate
		/// clears it through OnInteractionTextureApplied after uploading.
		/// </summary>
		private bool InteractionTextureReadyToApply;
		/// <summary>
		/// Local (x, y) pixel coordinates that hold range colours; ClearInteractionPixelsForRanges
		/// resets each one to transparent black.
		/// </summary>
		[NonSerialized] public List<Vector2Int> InteractionTexturePixelsForRanges = new List<Vector2Int>();
		/// <summary>
		/// Tiles whose selection colour is currently in the cache;
		/// ClearInteractionPixelsForSelection moves them into InteractionTexturePixelsToClear.
		/// </summary>
		[NonSerialized] public List<PCTerrainGridTile> InteractionTexturePixelsForSelection = new List<PCTerrainGridTile>();
		/// <summary>
		/// Tiles queued for restoring; ClearPixelsOnTextureBeforeApply drains this list on the next
		/// apply.
		/// </summary>
		[NonSerialized] public List<PCTerrainGridTile> InteractionTexturePixelsToClear = new List<PCTerrainGridTile>();
		public bool DoRefreshRangesOnInteractionTexture;
		/// <summary>
		/// ClearInteractionPixelsForSelection sets it false, and each OnLateUpdate sets it back to
		/// true unless DebugTextureClearLock is on, so a selection that is not redrawn gets cleared
		/// on a later frame.
		/// </summary>
		public bool InteractionTextureForSelectionReadyToClear = true;
		
		// INJECT:
		[Inject] private LazyInject<PCStructureInstanceLazyInitializationController> LazyInitializationController;
		
		/// <summary>
		/// Shared precalculated asset; PrecalculatedMapDataSectionID selects this section's entry
		/// in its SectionsData array.
		/// </summary>
		[SerializeField] private PCTerrainGridPrecalculatedMapData _PrecalculatedMapData;
		[SerializeField] private int PrecalculatedMapDataSectionID;
		[SerializeField] public PCMapSquareAsset SourceMapSquareAsset;
		[SerializeField] public Vector2Int SourceMapSquareIndex = Vector2Int.zero;

		public PCTerrainGridPrecalculatedMapData PrecalculatedMapData => _PrecalculatedMapData;

		public int GetPrecalculatedMapDataSectionID()
		{
			return PrecalculatedMapDataSectionID;
		}
		
		/// <summary>
		/// True only when the asset and its SectionsData array exist and the ID is below the array
		/// length; CreateTiles and RecalculateTileTypes fall back to sampling the terrain when it
		/// is false.
		/// </summary>
		public bool HasPrecalculatedData => _PrecalculatedMapData != null && 
		                                    _PrecalculatedMapData.SectionsData != null &&
		                                    PrecalculatedMapDataSectionID < _PrecalculatedMapData.SectionsData.Length;

		/// <summary>
		/// Static, so it is shared by every section; while it is true, OnLateUpdate leaves
		/// InteractionTextureForSelectionReadyToClear false and selection pixels stay drawn.
		/// </summary>
		public static bool DebugTextureClearLock = false;
		/// <summary>
		/// Makes TryApplyGrassEffects run once, on the first OnLateUpdate that gets past the
		/// game-ready check.
		/// </summary>
		private bool WasFirstLateUpdate = false;

		/// <summary>
		/// Derives all offsets from the terrain's world position. For example, a terrain at (512,
		/// 0, 256) with UnitsPerTile 4 and TerrainSize 256 gives a tile offset of (128, 64) and a
		/// section index of (2, 1). Flooring makes negative positions round down rather than toward
		/// zero.
		/// </summary>
		public void PreInitialize()
		{
			RefreshThisTerrain();
			SectionPositionOffset = new Vector2(ThisTerrain.GetPosition().x, ThisTerrain.GetPosition().z);
			SectionTileIndexOffset_X = Mathf.FloorToInt(SectionPositionOffset.x / UnitsPerTile);
			SectionTileIndexOffset_Y = Mathf.FloorToInt(SectionPositionOffset.y / UnitsPerTile);
			SectionIndex = new Vector2Int(Mathf.FloorToInt(SectionPositionOffset.x / TerrainSize), Mathf.FloorToInt(SectionPositionOffset.y / TerrainSize));
			ThisTerrainData = ThisTerrain.terrainData;
			ThisTerrainAlphaMapLayersCount = ThisTerrainData.alphamapLayers;
			ThisTerrainLayers = ThisTerrainData.terrainLayers;
		}

		/// <summary>
		/// Fetches the Terrain again when there is no cached one or when the cached one sits on a
		/// different transform than this component.
		/// </summary>
		public void RefreshThisTerrain()
		{
			if (ThisTerrain == null || ThisTerrain.transform != transform)
				ThisTerrain = GetComponent<Terrain>();
		}

		/// <summary>
		/// Order matters here. PreInitialize fills ThisTerrainData, which the buffer and tile steps
		/// read. SetTerrainAsHidden applies the under-fog pixel error before any tile exists.
		/// CreateTiles needs TerrainGridController, which is assigned first.
		/// </summary>
		public void Initialize(PCTerrainGridController terrainGridController)
		{
			TerrainGridController = terrainGridController;
			
			PreInitialize();
			CreateTerrainDataBuffer();
			TryCreateTerrainForGridAndShadow();
			SetTerrainAsHidden();
			CreateTiles();
		}

		/// <summary>
		/// Does nothing unless terrain modification is enabled. Otherwise it keeps full copies of
		/// the heightmap and/or splat maps, which OnLateUpdate later writes back in dirty
		/// rectangles.
		/// </summary>
		private void CreateTerrainDataBuffer() {
			if (!TerrainGridManager.TerrainModificationEnabled) {
				return;
			}

			int heightmapResolution = ThisTerrainData.heightmapResolution;
			int alphamapLayers = ThisTerrainData.alphamapLayers;
			
			// The stopwatch lives on the manager and is restarted for each section, so the log
			// line reports this section's time only.
			if (TerrainGridManager.CreateTerrainDataBufferWatch == null) {
				TerrainGridManager.CreateTerrainDataBufferWatch = new Stopwatch();
				TerrainGridManager.CreateTerrainDataBufferWatch.Start();
			} else {
				TerrainGridManager.CreateTerrainDataBufferWatch.Restart();
			}

			var runtimeTerrainData = new PCTerrainDataBuffer.RuntimeTerrainData();

			runtimeTerrainData.TargetTerrainData = ThisTerrainData;
			if (TerrainGridManager.TerrainHeightMapModificationEnabled) {
				// GetHeights returns a [y, x] array of normalised heights; OnLateUpdate depends on
				// that row order when it copies rectangles back.
				runtimeTerrainData.HeightMap = ThisTerrainData.GetHeights(0, 0, heightmapResolution, heightmapResolution);
			}
			if (TerrainGridManager.TerrainSplatMapModificationEnabled) {
				// Alphamaps are read at the terrain's own alphamap resolution, which Unity lets differ
				// from the heightmap resolution.
				runtimeTerrainData.SplatMaps = ThisTerrainData.GetAlphamaps(0, 0, ThisTerrainData.alphamapWidth, ThisTerrainData.alphamapHeight);
			}

			runtimeTerrainData.SerializeAsDefault();
			// Added to the manager's buffer list as well as kept on this section, so both refer to
			// the same buffer object.
			TerrainGridManager.TerrainDataBuffer.TerrainDefaultDataList.Add(runtimeTerrainData);
			ThisTerrainRuntimeData = runtimeTerrainData;
			// Cleared so that the first OnLateUpdate does not write unchanged data back to the
			// terrain.
			ThisTerrainRuntimeData.DirtyHeightMap = false;
			ThisTerrainRuntimeData.DirtySplatMaps = false;
            
			TerrainGridManager.CreateTerrainDataBufferWatch.Stop();
			Debug.Log($"{this} CreateTerrainDataBufferWatch: {TerrainGridManager.CreateTerrainDataBufferWatch.ElapsedMilliseconds} ms");
		}

		/// <summary>
		/// Acts only while the terrain still uses the manager's DefaultTerrainMaterial. In that
		/// case it either creates a render-only copy that carries the grid material, or swaps this
		/// terrain's material. The water levels are pushed to the grid material in every case.
		/// </summary>
		private void TryCreateTerrainForGridAndShadow()
		{
			bool makeTerrainShadow = false;
			if (makeTerrainShadow || ThisTerrain.materialTemplate == TerrainGridManager.DefaultTerrainMaterial)
			{
				if (TerrainGridManager.GridMaterialOnAnotherTerrain)
				{
					// INSTANTIATE A LAYER FOR THE TERRAIN GRID, NOT COLLIDER, NOT SCRIPT, TIME OPTIMIZED:
					gameObject.TrySetActive(false);
					ThisTerrainCopyForGrid = Instantiate(ThisTerrain);
					gameObject.TrySetActive(true);
					var terrainCollider = ThisTerrainCopyForGrid.GetComponent<TerrainCollider>();
					// Removing the collider and controller leaves the copy purely visual, so
					// ground raycasts and grid logic still see only the original terrain.
					if (terrainCollider) DestroyImmediate(terrainCollider);
					var sectionController = ThisTerrainCopyForGrid.GetComponent<PCTerrainGridSectionController>();
					if (sectionController) DestroyImmediate(sectionController);
					ThisTerrainCopyForGrid.groupingID = 1;
					if (makeTerrainShadow)
					{
						ThisTerrainCopyForGrid.gameObject.layer = 1;
						ThisTerrainCopyForGrid.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
						ThisTerrainCopyForGrid.materialTemplate = TerrainGridManager.SimpleTerrainMaterial;
					}
					else
					{
						ThisTerrainCopyForGrid.shadowCastingMode = ShadowCastingMode.Off;
						ThisTerrainCopyForGrid.materialTemplate = TerrainGridManager.TerrainGridMaterialToUpdate_Runtime;
					}

					// A very large base map distance keeps the full material, and therefore the
					// grid, in use at every view distance.
					ThisTerrainCopyForGrid.basemapDistance = 20000f;
					ThisTerrainCopyForGrid.reflectionProbeUsage = ReflectionProbeUsage.Off;
					ThisTerrainCopyForGrid.drawTreesAndFoliage = false;
					// Moved under the scene root with its world position kept, so it no longer
					// sits under this section's hierarchy.
					ThisTerrainCopyForGrid.transform.SetParent(transform.root, true);
					ThisTerrainCopyForGrid.gameObject.TrySetActive(true);

					// The original terrain gets the simple material, because the copy now draws
					// the grid.
					ThisTerrain.materialTemplate = TerrainGridManager.SimpleTerrainMaterial;
				}
				else
				{
					if (TerrainGridManager.OverrideMaterialOnTerrainWithSimple)
						ThisTerrain.materialTemplate = TerrainGridManager.SimpleTerrainMaterial;
					else
						ThisTerrain.materialTemplate = TerrainGridManager.TerrainMaterialWithGrid_Runtime;
				}
			}

			// Runs whether or not a material was changed above, so the grid material always holds
			// the current shallow and deep water levels.
			TerrainGridManager.SetGridMaterialFloat(ShaderPropertyIDs.WaterLevel, WaterManager.ShallowWaterLevel);
			TerrainGridManager.SetGridMaterialFloat(ShaderPropertyIDs.DeepWaterLevel, WaterManager.DeepWaterLevel);
		}

		/// <summary>
		/// After releasing this section, it also resets the statics shared by all tiles, which
		/// CreateTiles sets.
		/// </summary>
		public void OnDestroy()
		{
			Dispose();
			PCTerrainGridTile.ResetStatics();
		}

		private void OnApplicationQuit()
		{
			Dispose();
		}

		/// <summary>
		/// May run twice, from OnApplicationQuit and then OnDestroy; by the second call, the
		/// texture, the tiles array and the water material are already null, so they are not
		/// released again.
		/// </summary>
		private void Dispose()
		{
			if (InteractionTexture)
			{
				DestroyImmediate(InteractionTexture);
				InteractionTexture = null;
			}

			InteractionTextureArrayCache = null;
			ThisTerrainRuntimeData = null;

			if (Tiles != null)
			{
				// Loops to TilesCountX and TilesCountY rather than the array bounds; CreateTiles
				// sets both from the same value, so they match.
				for (int x = 0; x < TilesCountX; x++)
				{
					for (int y = 0; y < TilesCountY; y++)
					{
						Tiles[x, y].Dispose();
					}
				}

				Tiles = null;
			}

			DestroyWater();
			InteractionTextureArrayCache = null;
			InteractionTexturePixelsForSelection = null;
			InteractionTexturePixelsToClear = null;
			InteractionTexturePixelsForRanges = null;
			_PrecalculatedMapData = null;
			TerrainGridController = null;
			ThisTerrainData = null;
			ThisTerrainLayers = null;
		}

		private void DestroyWater()
		{
			if (WaterUnderTerrainMaterial)
			{
				WaterUnderTerrainMaterial.SetTexture(ShaderPropertyIDs.ShorelineMap, null);
				// Clears the shoreline texture binding first, then destroys the per-section
				// material made in CreateWater.
				DestroyImmediate(WaterUnderTerrainMaterial, true);
				WaterUnderTerrainMaterial = null;
			}

			if (WaterShorelineTexture && !TextureFromAsset)
			{
				// Object.Destroy is deferred to the end of the frame, unlike the DestroyImmediate
				// calls above.
				Object.Destroy(WaterShorelineTexture);
				WaterShorelineTexture = null;
			}
		}

		/// <summary>
		/// Builds one tile per UnitsPerTile square. With precalculated data, each tile reads its
		/// height H and normal N from a flat array at x + TilesCountX * y; with 64 tiles per side,
		/// tile (3, 2) reads entry 131. Without such data it logs an error and samples the terrain
		/// for each tile. It then creates the interaction texture and fills the cache with the
		/// clear colour.
		/// </summary>
		private void CreateTiles()
		{
			int tilesCountPerTileSize = TerrainSize / UnitsPerTile;
			TilesCountX = tilesCountPerTileSize;
			TilesCountY = tilesCountPerTileSize;
			// The tile statics must be set before the first tile is constructed in the loops
			// below.
			PCTerrainGridTile.SetStatics(TerrainGridController.TerrainRegionAvailabilityController, 
				TerrainGridController, 
				TerrainGridManager, 
				TerrainGridController.LogisticManager, 
				TerrainGridController.TechTreeManager, 
				TerrainGridController.Defaults);

			Tiles = new PCTerrainGridTile[TilesCountX, TilesCountY];

			// Half a tile shifts each tile position from its corner to its centre, e.g. 2 units
			// when UnitsPerTile is 4.
			float halfUnitsPerTile = UnitsPerTile / 2.0f;

			// With precalc:
			if (HasPrecalculatedData)
			{
				var precalculatedSectionData = _PrecalculatedMapData.SectionsData[PrecalculatedMapDataSectionID];
				for (int x = 0; x < TilesCountX; x++)
				{
					for (int y = 0; y < TilesCountY; y++)
					{
						var precalculatedTileData = precalculatedSectionData.TilesData[x + TilesCountX * y];
						
						var tilePosition = CalculateTilePosition(x, y, halfUnitsPerTile, SectionPositionOffset);
						// The tile's slope in degrees comes from the stored normal, so flat ground
						// gives 0.
						var angleToFlatGround = Vector3.Angle(Vector3.up, precalculatedTileData.N);
						var tile = CreateTile(x, y, tilePosition, precalculatedTileData.H, precalculatedTileData.N, angleToFlatGround);

						Tiles[x, y] = tile;
					}
				}
			} 
			else
			{
				Debug.LogError($"{this} - Terrain Has Not Precalculated Data!");
				for (int x = 0; x < TilesCountX; x++)
				{
					for (int y = 0; y < TilesCountY; y++)
					{
						CalculateTerrainTileData(x, y, ThisTerrainData, halfUnitsPerTile, SectionPositionOffset, out var height, out var normal, out var tilePosition, out var angleToFlatGround);
						var tile = CreateTile(x, y, tilePosition, height, normal, angleToFlatGround);
						Tiles[x, y] = tile;
					}
				}
			}
			
			// One texel per tile, so the texture has as many texels per side as the section has
			// tiles.
			int textureSize = TerrainSize / UnitsPerTile;
			// Point filtering without mipmaps keeps each tile a hard-edged cell whose colour does
			// not blend with its neighbours.
			InteractionTexture = new Texture2D(textureSize, textureSize, TextureFormat.RGBAFloat, false) {name = $"{ThisTerrain.name}_InteractionTex", filterMode = FilterMode.Point};
			// Passes this section's texture, plus the fog-of-war texture and its scale and negated
			// offset, to the manager's grid material setters.
			TerrainGridManager.SetGridMaterialTexture(ShaderPropertyIDs.GridTexture, InteractionTexture);
			TerrainGridManager.SetGridMaterialTextureScale(ShaderPropertyIDs.GridTexture, new Vector2(textureSize, textureSize));
			TerrainGridManager.SetGridMaterialTexture(ShaderPropertyIDs.FogOfWarTexture, TerrainGridController.TerrainGridFogOfWarController.GetFogOfWarMapTexture());
			TerrainGridManager.SetGridMaterialTextureScale(ShaderPropertyIDs.FogOfWarTexture, new Vector2(TerrainGridController.TerrainGridFogOfWarController.FogOfWarMapTextureSize.x, TerrainGridController.TerrainGridFogOfWarController.FogOfWarMapTextureSize.y));
			TerrainGridManager.SetGridMaterialTextureOffset(ShaderPropertyIDs.FogOfWarTexture, -TerrainGridController.TerrainGridFogOfWarController.FogOfWarMapTextureOffset);

			int arrayLength = TilesCountX * TilesCountY;
			// Every cache entry starts as the tile clear colour, so later partial updates begin
			// from a known state.
			InteractionTextureArrayCache = new Color[arrayLength];
			for (int i = 0; i < arrayLength; i++)
			{
				InteractionTextureArrayCache[i] = PCTerrainGridTile.ClearColor;
			}

			// The forced clear writes the controller's clear array into the texture and marks it
			// ready, so the first OnLateUpdate uploads a clean texture.
			ClearInteractionPixels(true);
		}

		/// <summary>
		/// The tile centre at y = 0. With offset (512, 256), UnitsPerTile 4 and tile (3, 2), this
		/// gives (526, 0, 266).
		/// </summary>
		private Vector3 CalculateTilePosition(int x, int y, float halfUnitsPerTile, Vector2 sectionOffset)
		{
			return new Vector3(sectionOffset.x + x * UnitsPerTile + halfUnitsPerTile, 0, sectionOffset.y + y * UnitsPerTile + halfUnitsPerTile);
		}

		/// <summary>
		/// Height is the mean of nine GetInterpolatedHeight samples on a 3 by 3 pattern spaced
		/// `spread` tiles apart around the centre, in coordinates normalised by TerrainSize. For
		/// example, x = 3, spread 0.25, hx = -1, 4 units per tile and size 256 give ((2.75 * 4) +
		/// 2) / 256 = 13 / 256. A downward raycast can then replace the height and normal with a
		/// higher object.
		/// </summary>
		public void CalculateTerrainTileData(int x, int y, TerrainData terrainData, float halfUnitsPerTile, Vector2 sectionOffset, out float height, out Vector3 normal,
			out Vector3 tileCenterPosition, out float angleToFlatGround)
		{
			height = 0;
			float unitsPerTile = UnitsPerTile;
			float terrainSize = TerrainSize;
			int samplesTaken = 0;
			
			int squareRadiusSize = 1;
			float spread = TerrainGridManager.DefaultRaycastTileSampleSpread;
			for (float hx = -squareRadiusSize; hx <= squareRadiusSize; hx++)
			{
				for (float hy = -squareRadiusSize; hy <= squareRadiusSize; hy++)
				{
					height += terrainData.GetInterpolatedHeight(((spread * hx + x) * unitsPerTile + halfUnitsPerTile) / terrainSize, ((spread * hy + y) * unitsPerTile + halfUnitsPerTile) / terrainSize);
					samplesTaken++;
				}
			}

			// The loops always take nine samples, so this divides by 9.
			height /= samplesTaken;

			normal = Vector3.zero;
			tileCenterPosition = CalculateTilePosition(x, y, halfUnitsPerTile, sectionOffset);
			if (Physics.Raycast(new Ray(new Vector3(tileCenterPosition.x, TerrainGridManager.DefaultRaycastHeight, tileCenterPosition.z), Vector3.down), out RaycastHit raycastHit, TerrainGridManager.DefaultRaycastDistance,
				    TerrainGridManager.PlayableGroundMask.value | TerrainGridManager.ObstacleMask.value))
			{
				// Only a hit above the averaged ground that is not on the terrain layer replaces
				// the values; hitting the terrain itself keeps the sampled height.
				if (raycastHit.point.y > height && raycastHit.transform.gameObject.layer != TerrainGridManager.TerrainLayerIndex)
				{
					height = raycastHit.point.y;
					normal = raycastHit.normal;
				}
			}

			// A zero normal means the raycast did not replace the values, so the normal is
			// averaged from the same nine sample points.
			if (normal.IsZero())
			{
				samplesTaken = 0;
				for (float hx = -squareRadiusSize; hx <= squareRadiusSize; hx++)
				{
					for (float hy = -squareRadiusSize; hy <= squareRadiusSize; hy++)
					{
						normal += terrainData.GetInterpolatedNormal(((spread * hx + x) * unitsPerTile + halfUnitsPerTile) / terrainSize,
							((spread * hy + y) * unitsPerTile + halfUnitsPerTile) / terrainSize);
						samplesTaken++;
					}
				}

				// The averaged normal is not renormalised; Vector3.Angle depends only on
				// direction, so the angle below is unaffected.
				normal /= samplesTaken;
			}

			angleToFlatGround = Vector3.Angle(Vector3.up, normal);
		}

		/// <summary>
		/// Does nothing until CreateWater has made the material. The tiling vector carries the
		/// terrain's world X and Z in its last two components, and the texture's pixel size becomes
		/// the scale.
		/// </summary>
		public void ApplyWaterShorelineTextureToMaterial(Texture2D texture)
		{
			if (WaterUnderTerrainMaterial)
			{
				WaterUnderTerrainMaterial.SetTexture(ShaderPropertyIDs.ShorelineMap, texture);
				WaterUnderTerrainMaterial.SetTextureScale(ShaderPropertyIDs.ShorelineMap, new Vector2(texture.width, texture.height));
				WaterUnderTerrainMaterial.SetVector(ShaderPropertyIDs.ShorelineMapTilingOffset, new Vector4(0, 0, transform.position.x, transform.position.z));
			}
		}

		/// <summary>
		/// Returns true only on the call that creates the water. The prefab is placed at the
		/// section centre at shallow water height and scaled by TerrainSize / 1000, e.g. 0.256 for
		/// a 256-unit section.
		/// </summary>
		public bool CreateWater()
		{
			if (WaterUnderTerrainInstance == null)
			{
				float groundSize = TerrainSize;
				float heightmapMaxHeight = ThisTerrainData.size.y;
				
				float waterRandomnessHeight = 0.1f; 
				float waterLevelRelative = (WaterManager.ShallowWaterLevel + waterRandomnessHeight) / heightmapMaxHeight;
				float texSizeRatio = 1024 / groundSize;
				
				WaterUnderTerrainInstance = Instantiate(WaterManager.WaterUnderTerrainPrefab, transform.position + new Vector3(groundSize / 2, WaterManager.ShallowWaterLevel, groundSize / 2), Quaternion.identity, transform.root);
				WaterUnderTerrainInstance.transform.localScale *= TerrainGridManager.TerrainSize / 1000f;
				WaterUnderTerrainMeshRenderers = WaterUnderTerrainInstance.GetComponentsInChildren<MeshRenderer>(true);
				// Copies the first renderer's shared material, then gives that copy to every child
				// renderer, so all of this section's water meshes share one material of their own.
				WaterUnderTerrainMaterial = Instantiate(WaterUnderTerrainMeshRenderers[0].sharedMaterial);
				WaterUnderTerrainMaterial.name = $"{name}_{WaterUnderTerrainMeshRenderers[0].sharedMaterial.name}";
				
				// The keyword reflects whether a shoreline texture existed at creation; a texture
				// applied later through ApplyWaterShorelineTextureToMaterial does not change the
				// keyword.
				if (WaterShorelineTexture)
					WaterUnderTerrainMaterial.EnableKeyword(ShaderPropertyIDs.HAS_SHORELINE_MAP_ON_KEYWORD);
				else
					WaterUnderTerrainMaterial.DisableKeyword(ShaderPropertyIDs.HAS_SHORELINE_MAP_ON_KEYWORD);
				
				foreach (var meshRenderer in WaterUnderTerrainMeshRenderers)
					meshRenderer.sharedMaterial = WaterUnderTerrainMaterial;
				
				// Registered in the shared water material list, so code that iterates that list
				// reaches this section's copy too.
				PCWaterController.AllRuntimeWaterMaterials.Add(WaterUnderTerrainMaterial);
				TextureFromAsset = WaterShorelineTexture != null;
				if (WaterShorelineTexture != null)
					ApplyWaterShorelineTextureToMaterial(WaterShorelineTexture);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Forwards UpdateFixedIndex to every tile of the section.
		/// </summary>
		public void UpdateFixedIndex()
		{
			for (int x = 0; x < TilesCountX; x++)
			{
				for (int y = 0; y < TilesCountY; y++)
				{
					Tiles[x, y].UpdateFixedIndex();
				}
			}
		}

		/// <summary>
		/// With precalculated data, each tile's D value indexes straight into the definitions asset
		/// list. Otherwise every tile is classified by CalculateTileDefinition using the splat
		/// maps. The last ExcludeLastLayersCount layers are left out of that splat comparison.
		/// </summary>
		public void RecalculateTileTypes()
		{
			int tilesCountPerTileSize = TerrainSize / UnitsPerTile;

			if (HasPrecalculatedData)
			{
				var precalculatedSectionData = _PrecalculatedMapData.SectionsData[PrecalculatedMapDataSectionID];
				var tileDefinitionsAssets = TilesDefinitionsManager.TilesDefinitionsAssetsSet.GetAssets();

				for (int x = 0; x < tilesCountPerTileSize; x++)
				{
					for (int y = 0; y < tilesCountPerTileSize; y++)
					{
						var tile = Tiles[x, y];
						var precalculatedTileData = precalculatedSectionData.TilesData[x + tilesCountPerTileSize * y];
						var tileDefinitionAsset = tileDefinitionsAssets[precalculatedTileData.D];
						tile.SetType(tileDefinitionAsset);
					}
				}

				return;
			}
			
			int layersCount = ThisTerrainAlphaMapLayersCount - TerrainGridManager.ExcludeLastLayersCount;
			int length0 = ThisTerrainData.alphamapWidth;
			int length1 = ThisTerrainData.alphamapHeight;
			float fLength0 = length0;
			float fLength1 = length1;
			// When a runtime buffer exists but holds no splat maps, ??= stores the freshly read
			// alphamaps in it so later calls reuse them; without a buffer they are read directly
			// each time.
			var splatmapData = ThisTerrainRuntimeData != null
				? ThisTerrainRuntimeData.SplatMaps ??= ThisTerrainData.GetAlphamaps(0, 0, length0, length1)
				: ThisTerrainData.GetAlphamaps(0, 0, length0, length1);
			for (int x = 0; x < tilesCountPerTileSize; x++)
			{
				for (int y = 0; y < tilesCountPerTileSize; y++)
				{
					var tile = Tiles[x, y];
					tile.SetType(CalculateTileDefinition(x, y, tile.GroundHeight, tile.AngleToFlatGround, splatmapData, layersCount, length0, length1, fLength0, fLength1));
				}
			}
		}

		/// <summary>
		/// Convenience overload that supplies this section's managers, terrain layers and offset to
		/// the full version.
		/// </summary>
		public PCTileDefinitionAsset CalculateTileDefinition(int x, int y, float height, float angleToFlatGround, float[,,] splatmapData, int layersCount, int length0, int length1, float fLength0, float fLength1)
		{
			return CalculateTileDefinition(x, y, height, angleToFlatGround, splatmapData, layersCount, length0, length1, fLength0, fLength1, TilesDefinitionsManager, TilesDefinitionsManager.TilesDefinitionsAssetsByType, WaterManager, ThisTerrainLayers, SectionPositionOffset);
		}

		/// <summary>
		/// Decides a tile's definition in this order: water by height, or steep ground just above
		/// water within the bridge height; then a 3 by 3 raycast pass for placed objects that
		/// propose a definition and for roofs; then an obstacle pass that returns early on rooftop
		/// blocks; then proposals with at least 3 votes; and last, the splat layer with the highest
		/// mean weight over the tile.
		/// </summary>
		public PCTileDefinitionAsset CalculateTileDefinition(int x, int y, float height, float angleToFlatGround,
			float[,,] splatmapData, int layersCount,
			int length0, int length1, float fLength0, float fLength1,
			PCTilesDefinitionsManager tilesDefinitionsManager, IReadOnlyDictionary<PCDataTilesTuple.EType, HashSet<PCTileDefinitionAsset>> tilesDefinitionsAssetsByType,
			PCWaterManager waterManager,
			TerrainLayer[] terrainLayers,
			Vector2 sectionPositionOffset)
		{
			var defaultTile = tilesDefinitionsManager.TilesDefinitionsAssetsSet.DefaultGround;
			var tile = defaultTile;

			Dictionary<PCTileDefinitionAsset, int> proposedTileDefinitionCount = new Dictionary<PCTileDefinitionAsset, int>();
			
			// CHECK FOR WATER
			bool foundWaterTile = false;
			// && binds tighter than ||. With a deep level of 2 and bridge height 1, a height of
			// 2.8 counts as deep water only when the slope is at least half of
			// MaxGroundsAngleAllowingRoads; a height of 1.9 counts as deep water at any slope.
			if (height <= waterManager.DeepWaterLevel ||
			    angleToFlatGround >= TerrainGridManager.MaxGroundsAngleAllowingRoads / 2 &&
			     height <= waterManager.DeepWaterLevel + TerrainGridManager.BridgeHeightAboveWater)
			{
				tile = tilesDefinitionsAssetsByType[PCDataTilesTuple.EType.DeepWater].First();
			}
			else if (height <= waterManager.ShallowWaterLevel ||
			         angleToFlatGround >= TerrainGridManager.MaxGroundsAngleAllowingConstruction / 2  && 
			          height <= waterManager.ShallowWaterLevel + TerrainGridManager.BridgeHeightAboveWater)
			{
				tile = tilesDefinitionsAssetsByType[PCDataTilesTuple.EType.ShallowWater].First();
			}

			// True exactly when one of the two water branches above replaced the default
			// definition.
			foundWaterTile |= tile != defaultTile;

			// WE HAVE TO DETERMINE HERE IF A TILE IS ROOFTOP AND RETURN CORRECT TYPE! EVEN ON STEEP ANGLES OR DEFAULT (AIR)
			float unitsPerTile = UnitsPerTile;
			float terrainSize = TerrainSize;
			float unitsPerTileSq = UnitsPerTile * UnitsPerTile;
			// These bounds give the tile's footprint in local units, e.g. x = 3 and 4 units per
			// tile give [12, 16); the splat loop below samples every integer position in it.
			int minXNormalizedSum = x * UnitsPerTile;
			int maxXNormalizedSum = x * UnitsPerTile + UnitsPerTile;
			int minYNormalizedSum = y * UnitsPerTile;
			int maxYNormalizedSum = y * UnitsPerTile + UnitsPerTile;

			float maxAlphamapLayerValue = 0;
			
			// 3 by 3 raycast for roof and actually used splatmaps:

			bool foundRoofTile = false;
			if (!foundWaterTile)
			{
				int roofCount = 0;
				int hitCount = 0;
				float minimalAllowedHeightForRoofRelative = float.MinValue;
				float minHeightRelative = float.MaxValue;
				// Holds up to 10 hits per ray; RaycastNonAlloc drops any further hits along the
				// same ray.
				RaycastHit[] rayOSHits = new RaycastHit[10];
				// The 3 by 3 loop below casts nine samples; the roof threshold further down is
				// derived from this count.
				int perTileObjectCount = 9; // 3 positions * 3 tiles = 9 samples
				for (int cx = -1; cx <= 1; cx++)
				{
					for (int cy = -1; cy <= 1; cy++)
					{
						bool finallyHitObstacle = false;

						// CHECK FOR WALLS AND FENCES!
						Ray ray = new Ray(new Vector3(sectionPositionOffset.x + (0.5f + TerrainGridManager.DefaultRaycastTileSampleSpread * cx + x) * unitsPerTile , height + TerrainGridManager.DefaultRaycastHeight, sectionPositionOffset.y + (0.5f + TerrainGridManager.DefaultRaycastTileSampleSpread * cy + y) * unitsPerTile), Vector3.down);
						bool hitUnderneath = false;
						int hitsCount = Physics.RaycastNonAlloc(ray, 
							rayOSHits, 
							TerrainGridManager.DefaultRaycastDistance,
							TerrainGridManager.PlayableObjectsMask.value | TerrainGridManager.PlayableGroundMask.value);

						if (hitsCount > 0)
						{
							for (int hitIndex = 0; hitIndex < hitsCount; hitIndex++)
							{
								var rayOSHit = rayOSHits[hitIndex];
								
								// Hits more than 0.2 below the tile height are ignored, so objects
								// well below the surface cast no vote.
								if (rayOSHit.point.y < height - 0.2f)
									continue;

								// Player is placing ghost objects with specify component.
								var visibleObjectPrefabProperties = rayOSHit.transform.GetComponent<PCVisibleObjectPrefabProperties>();
								// The first qualifying hit with a proposed definition adds one
								// vote for that definition and ends this ray's scan; that sample
								// then skips the roof check.
								if (visibleObjectPrefabProperties && visibleObjectPrefabProperties.ProposedTileDefinitionAsset)
								{
									finallyHitObstacle = true;
									var proposedTileDefinitionAsset = visibleObjectPrefabProperties.ProposedTileDefinitionAsset;
									if (proposedTileDefinitionCount.ContainsKey(proposedTileDefinitionAsset))
									{
										proposedTileDefinitionCount[visibleObjectPrefabProperties.ProposedTileDefinitionAsset]++;
									}
									else
									{
										proposedTileDefinitionCount.Add(visibleObjectPrefabProperties.ProposedTileDefinitionAsset, 1);
									}
									break;
								}
							}
						}
						
						// CHECK FOR ROOF!
						if (!finallyHitObstacle && Physics.Raycast(ray, out var raycastHit, TerrainGridManager.DefaultRaycastDistance, TerrainGridManager.PlayableGroundMask.value))
						{
							if (raycastHit.transform.gameObject.layer == TerrainGridManager.RoofTopLayerIndex)
							{
								roofCount++;
								if (angleToFlatGround < TerrainGridManager.MaxGroundsAngleAllowingConstruction)
								{
									hitUnderneath = true;
									hitCount++;
								}

								if (raycastHit.point.y > minimalAllowedHeightForRoofRelative)
									minimalAllowedHeightForRoofRelative = raycastHit.point.y;
								if (raycastHit.point.y < minHeightRelative)
									minHeightRelative = raycastHit.point.y;
							}
						}

						// Once any walkable roof hit exists, the scan stops as soon as the roof
						// heights differ by more than the walk limit, or a sample lacks a walkable
						// roof hit. Setting cx = 2 and breaking exits both loops.
						if (hitCount > 0)
						{
							if (minimalAllowedHeightForRoofRelative - minHeightRelative > TerrainGridManager.MaxHeightDifferenceAllowingWorkersWalk)
							{
								hitUnderneath = false;
							}

							// Invalid.
							if (!hitUnderneath)
							{
								cx = 2;
								break;
							}
						}
					}
				}

				// Needs at least 7 of the 9 samples (perTileObjectCount - 2) on walkable roof for
				// a rooftop. Fewer roof hits make the tile a building wall. In both cases the
				// height drops to the lowest roof hit.
				if (hitCount >= perTileObjectCount - 2)
				{
					tile = tilesDefinitionsManager.TilesDefinitionsAssetsSet.RoofTopTileDefinition;
					foundRoofTile = true;
					if (minHeightRelative != float.MaxValue)
						height = minHeightRelative;
				}
				else
				{
					if (roofCount > 0)
					{
						tile = tilesDefinitionsManager.TilesDefinitionsAssetsSet.BuildingWallTileDefinition;
						foundRoofTile = true;
						if (minHeightRelative != float.MaxValue)
							height = minHeightRelative;
					}
				}
			}

			int roofTopObjectsCount = 0;
			int roofTopCheckingCount = 0;

			// ROOF CHECKING PART BECAUSE OF COLLIDERS ON PLAYER
			float determinedTileHeight = Mathf.Max(height, waterManager.ShallowWaterLevel) - 0.01f;
			float checkingHeightOffset = TerrainGridManager.DefaultRaycastHeight;
			determinedTileHeight += checkingHeightOffset;

			for (int cx = -1; cx <= 1; cx++)
			{
				for (int cy = -1; cy <= 1; cy++)
				{
					if (Physics.Raycast(new Ray(new Vector3(sectionPositionOffset.x + (0.5f + TerrainGridManager.DefaultRaycastTileSampleSpread * cx + x) * unitsPerTile, determinedTileHeight, sectionPositionOffset.y + (0.5f + TerrainGridManager.DefaultRaycastTileSampleSpread * cy + y) * unitsPerTile), Vector3.down), 
						    out var raycastHit, 
						    checkingHeightOffset, 
						    TerrainGridManager.ObstacleMask.value))
					{
						if (raycastHit.transform.GetComponentInParent<RoofTopBlockComponent>())
							roofTopObjectsCount++;
						roofTopCheckingCount++;
					}
				}
			}
			
			// Two or more obstacle hits end the decision, overriding any water or roof result. The
			// tile becomes a wall only if every hit belongs to a RoofTopBlockComponent, and the
			// default definition otherwise.
			if (roofTopCheckingCount > 1)
			{
				if (roofTopObjectsCount >= roofTopCheckingCount)
				{
					tile = tilesDefinitionsManager.TilesDefinitionsAssetsSet.BuildingWallTileDefinition;
				}
				else
				{
					tile = defaultTile;
				}
				return tile;
			}

			// CHECK FOR GROUND IF NOT ROOFTOP
			if (proposedTileDefinitionCount.Count > 0)
			{
				// if a single tile definition occurs at least tileDefinitionMinCoverage allow to do it.
				const int tileDefinitionMinCoverage = 3;

				foreach (var pair in proposedTileDefinitionCount)
				{
					if (pair.Value >= tileDefinitionMinCoverage)
					{
						return pair.Key;
					}
				}
			}
			
			// check tile type based on splatmap
			if (!foundRoofTile && !foundWaterTile)
			{
				for (int k = 0; k < layersCount; k++)
				{
					float maxSampleInsideArea = 0;

					for (int nx = minXNormalizedSum; nx < maxXNormalizedSum; nx++)
					{
						for (int ny = minYNormalizedSum; ny < maxYNormalizedSum; ny++)
						{
							int xAxis = (int) (ny / terrainSize * fLength0);
							int yAxis = (int) (nx / terrainSize * fLength1);

							if (xAxis < 0) xAxis = 0;
							else if (xAxis >= length0) xAxis = length0 - 1;
							if (yAxis < 0) yAxis = 0;
							else if (yAxis >= length1) yAxis = length1 - 1;

							maxSampleInsideArea += splatmapData[xAxis, yAxis, k];
						}
					}

					maxSampleInsideArea /= unitsPerTileSq;

					// A layer replaces the current choice only with a strictly higher mean, so
					// ties keep the earlier layer. Among definitions using that layer, the first
					// one whose water or land nature agrees with the height, and which is not roof
					// or wall, is taken.
					if (maxSampleInsideArea > maxAlphamapLayerValue)
					{
						foreach (var pair in tilesDefinitionsAssetsByType)
						{
							bool foundInThisPair = false;
							foreach (var assetWithType in pair.Value)
							{
								if (assetWithType.TerrainLayerPrefab == terrainLayers[k])
								{
									bool isWater = IsWater(assetWithType);
									if (isWater && height > waterManager.ShallowWaterLevel || !isWater && height <= waterManager.ShallowWaterLevel)
									{
										continue;
									}

									if (assetWithType != tilesDefinitionsManager.TilesDefinitionsAssetsSet.RoofTopTileDefinition && assetWithType != tilesDefinitionsManager.TilesDefinitionsAssetsSet.BuildingWallTileDefinition)
									{
										tile = assetWithType;
										maxAlphamapLayerValue = maxSampleInsideArea;
										foundInThisPair = true;
										break;
									}
								}
							}

							if (foundInThisPair)
								break;
						}
					}

					// Once a water definition has been chosen, later layers are not examined.
					if (tile && IsWater(tile))
						break;
				}
			}

			return tile;
			
			bool IsWater(PCTileDefinitionAsset definitionInstance)
			{
				return definitionInstance.Data.Type == PCDataTilesTuple.EType.ShallowWater || definitionInstance.Data.Type == PCDataTilesTuple.EType.DeepWater;
			}
		}

		/// <summary>
		/// The constructor receives the shared CreatedTilesCount value read before its
		/// post-increment, minus one; the counter grows by one for each tile across all sections.
		/// UpdatePositionAndDefinition runs only after height, normal and angle have been set.
		/// </summary>
		private PCTerrainGridTile CreateTile(int x, int y, Vector3 centerPosition, float height, Vector3 normal, float angleToFlatGround)
		{
			var tileInstance = new PCTerrainGridTile(TerrainGridController.CreatedTilesCount++ - 1);
			tileInstance.Initialize(this, x, y, centerPosition);
			tileInstance.SetHeight(height);
			tileInstance.SetGroundNormalVector(normal);
			tileInstance.SetAngleToFlatGround(angleToFlatGround);
			tileInstance.UpdatePositionAndDefinition();
			return tileInstance;
		}

		/// <summary>
		/// Revealing happens once and is never undone here; deep water tiles never reveal a
		/// section.
		/// </summary>
		public void TrySetTerrainAsRevealedByTile(PCTerrainGridTile tile)
		{
			if (TerrainIsRevealed)
				return;

			// we dont want to make terrain appear on sea or lakes
			if (tile.IsDeepWater())
				return;

			SetTerrainAsRevealed();
		}

		private void SetTerrainAsRevealed()
		{
			TerrainIsRevealed = true;
			UpdateTerrainQuality();
		}

		private void SetTerrainAsHidden()
		{
			TerrainIsRevealed = false;
			UpdateTerrainQuality();
		}

		/// <summary>
		/// Unity terrain pixel error: a higher value draws coarser geometry, so hidden sections use
		/// 40 and revealed ones use the default value.
		/// </summary>
		public void UpdateTerrainQuality()
		{
			if (TerrainIsRevealed)
				ThisTerrain.heightmapPixelError = DefaultTerrainHeightmapPixelError;
			else
				ThisTerrain.heightmapPixelError = UnderFogTerrainHeightmapPixelError;
		}

		public const float UnderFogTerrainHeightmapPixelError = 40;
		public void SetDefaultTerrainHeightmapPixelError(float heightmapPixelError)
		{
			DefaultTerrainHeightmapPixelError = heightmapPixelError;
			UpdateTerrainQuality();
		}

		/// <summary>
		/// Clears the previous selection before new pixels are written, but only while the
		/// ready-to-clear flag allows it.
		/// </summary>
		public void OnInteractionTextureWillBeChanged()
		{
			if (InteractionTextureForSelectionReadyToClear)
				ClearInteractionPixelsForSelection();
		}

		public void OnInteractionTextureChanged()
		{
			InteractionTextureReadyToApply = true;
		}
		
		public void OnInteractionTextureApplied()
		{
			InteractionTextureReadyToApply = false;
		}

		/// <summary>
		/// Returns with the out flag false, and skips all work including heightmap flushing, while
		/// the game is not ready or is disposing. The out flag becomes true only when this call
		/// uploaded the section texture and copied it into the controller's texture.
		/// </summary>
		public void OnLateUpdate(out bool shouldApplyInteractionTextureArray)
		{
			shouldApplyInteractionTextureArray = false;
			
			if (!GameManager.IsGameReadyToPlay() || GameManager.IsGameDisposing())
				return;
			
			// IF TILE WAS UNDERCURSOR, IN LAST FRAME, AND PLAYER DIDNT POINT ANY OTHER TILE OR WALL
			if (InteractionTextureForSelectionReadyToClear && !InteractionTextureReadyToApply)
				ClearInteractionPixelsForSelection();

			if (InteractionTextureReadyToApply)
			{
				bool anythingChanged = false;
				if (ClearPixelsOnTextureBeforeApply())
				{
					anythingChanged = true;
				}

				if (UpdateInteractionTextureArrayCacheBeforeApply())
				{
					anythingChanged = true;
				}

				// The whole cache is pushed to the texture rather than the changed pixels alone.
				if (anythingChanged)
				{
					// We cannot just set certain pixel, we must set whole array again seems like bug Apply() doesnt work if setting few pixels at the time
					SetPixelsFromCacheToTextureBeforeApply();
				}

				// Apply uploads the CPU pixels to the GPU before the GPU-side copy below reads
				// them.
				InteractionTexture.Apply();

				int unitsPerLineTile = UnitsPerTile;
				int unitsPerLineTerrainTile = TerrainSize;
				// The offset is in sections, relative to the controller's minimum tile index
				// converted to sections. For example, a minimum tile X of -64, 4 units per tile
				// and TerrainSize 256 give -64 * 4 / 256 = -1, so section 1 lands at column offset
				// 2, i.e. 2 * width texels.
				int lineOffsetX = SectionIndex.x - TerrainGridController.GetMinTileIndexX * unitsPerLineTile / unitsPerLineTerrainTile;
				int lineOffsetY = SectionIndex.y - TerrainGridController.GetMinTileIndexY * unitsPerLineTile / unitsPerLineTerrainTile;
				// Graphics.CopyTexture copies texels on the GPU into the region of the
				// controller's texture that belongs to this section.
				Graphics.CopyTexture(InteractionTexture, 0, 0, 0, 0, InteractionTexture.width, InteractionTexture.height, TerrainGridController.InteractionTexture, 0, 0, lineOffsetX * InteractionTexture.width, lineOffsetY * InteractionTexture.height);
				shouldApplyInteractionTextureArray = true;
				OnInteractionTextureApplied();
			}

			// Re-arms selection clearing for the next frame unless the static debug lock holds it.
			InteractionTextureForSelectionReadyToClear = !DebugTextureClearLock;

			// Copies each dirty row out of the full [y, x] heightmap buffer with Buffer.BlockCopy,
			// which uses byte offsets: 4 bytes per float, and a row stride of 4 times the buffer
			// width. For a width-257 buffer, a rect at (10, 20) with width 5 reads 20 bytes at 4 *
			// 257 * (20 + i) + 40.
			if (TerrainGridManager.TerrainHeightMapModificationEnabled && ThisTerrainRuntimeData.DirtyHeightMap)
			{
				var rect = ThisTerrainRuntimeData.HeightMapAreaToApply;

				var xMin = rect.xMin;
				var yMin = rect.yMin;

				var width = rect.width;
				var height = rect.height;

				var areaToApply = new float[height, width];
				var actualHeightMapLength = ThisTerrainRuntimeData.HeightMap.GetLength(1);

				var bufferIndexer = 4 * actualHeightMapLength;
				var arrayNIndexer = 4;
				var arrayMIndexer = 4 * width;

				for (int i = 0; i < height; i++)
				{
					Buffer.BlockCopy(ThisTerrainRuntimeData.HeightMap, bufferIndexer * (yMin + i) + arrayNIndexer * xMin, areaToApply, arrayMIndexer * i, arrayMIndexer);
				}

				ThisTerrainData.SetHeights(xMin, yMin, areaToApply);

				// The rectangle is reset after writing, so the next edit starts a new dirty area.
				ThisTerrainRuntimeData.DirtyHeightMap = false;
				ThisTerrainRuntimeData.HeightMapAreaToApply = new RectInt();
			}

			// The same rectangle copy as for the heightmap, except that each texel holds
			// ThisTerrainAlphaMapLayersCount consecutive floats, so every stride is multiplied by
			// the layer count.
			if (TerrainGridManager.TerrainSplatMapModificationEnabled && ThisTerrainRuntimeData.DirtySplatMaps)
			{
				// If is setting splatmaps, it is instaneting stuctures with underlying network streamers colliders.
				// If theres any, it is queued, or blocked.
				// Its affected by data race. So ensure there is no other lazy streamer.
				if (!LazyInitializationController.Value || LazyInitializationController.Value.IsFinished())
				{
					var rect = ThisTerrainRuntimeData.SplatMapsAreaToApply;

					var xMin = rect.xMin;
					var yMin = rect.yMin;

					var width = rect.width;
					var height = rect.height;

					var areaToApply = new float[height, width, ThisTerrainAlphaMapLayersCount];
					var actualSplatMapLength = ThisTerrainRuntimeData.SplatMaps.GetLength(1);

					var bufferIndexer = 4 * ThisTerrainAlphaMapLayersCount * actualSplatMapLength;
					var arrayNIndexer = 4 * ThisTerrainAlphaMapLayersCount;
					var arrayMIndexer = 4 * ThisTerrainAlphaMapLayersCount * width;

					for (int i = 0; i < height; i++)
					{
						Buffer.BlockCopy(ThisTerrainRuntimeData.SplatMaps, bufferIndexer * (yMin + i) + arrayNIndexer * xMin, areaToApply, arrayMIndexer * i, arrayMIndexer);
					}

					ThisTerrainData.SetAlphamaps(xMin, yMin, areaToApply);

					ThisTerrainRuntimeData.DirtySplatMaps = false;
					ThisTerrainRuntimeData.SplatMapsAreaToApply = new RectInt();
				}
			}

			if (WasFirstLateUpdate == false)
			{
				TryApplyGrassEffects();
				WasFirstLateUpdate = true;
			}
		}

		/// <summary>
		/// Writes back the stored colour only for queued tiles whose
		/// LastInteractionTextureUpdatedAtFrame is -1; tiles updated since keep their current cache
		/// value. It returns true whenever the queue was non-empty, even if nothing was written,
		/// and empties the queue.
		/// </summary>
		private bool ClearPixelsOnTextureBeforeApply()
		{
			var pixelsToClearCount = InteractionTexturePixelsToClear.Count;
			if (pixelsToClearCount > 0)
			{
				int tilesCountX = TilesCountX;
				var tilesArray = InteractionTexturePixelsToClear.ToArray();
				for (int i = 0; i < pixelsToClearCount; i++)
				{
					var pixel = tilesArray[i];
					if (pixel.LastInteractionTextureUpdatedAtFrame == -1)
						InteractionTextureArrayCache[pixel.LocalIndex_Y * tilesCountX + pixel.LocalIndex_X] = pixel.LastInteractionTexturePixelColor;
				}

				InteractionTexturePixelsToClear.Clear();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Copies every selected tile's last colour into the cache. The selection list is kept, so
		/// ClearInteractionPixelsForSelection can restore those tiles later.
		/// </summary>
		private bool UpdateInteractionTextureArrayCacheBeforeApply()
		{
			var pixelsCount = InteractionTexturePixelsForSelection.Count;
			if (pixelsCount > 0)
			{
				int totalTilesCountX = TilesCountX;
				// We cannot just set certain pixel, we must set whole array again seems like bug Apply() doesnt work if setting few pixels at the time
				int totalTilesCountY = TilesCountY;
				var tilesArray = InteractionTexturePixelsForSelection.ToArray();
				for (int i = 0; i < pixelsCount; i++)
				{
					var pixel = tilesArray[i];
					InteractionTextureArrayCache[pixel.LocalIndex_Y * totalTilesCountX + pixel.LocalIndex_X] = pixel.LastInteractionTexturePixelColor;
				}

				return true;
			}

			return false;
		}
		
		private void SetPixelsFromCacheToTextureBeforeApply()
		{
			// Writes the whole TilesCountX by TilesCountY block, so the cache length must equal
			// the tile count.
			InteractionTexture.SetPixels(0, 0, TilesCountX, TilesCountY, InteractionTextureArrayCache);
		}

		/// <summary>
		/// Maps a texel of a square texture of size textureSize onto the tile grid through the
		/// texel centre. For example, size 128 with 64 tiles maps x = 5 to (5.5 / 128 * 64) = 2.75,
		/// which becomes tile 2. Indices outside the grid return null.
		/// </summary>
		public PCTerrainGridTile GetTileByTexture(int x, int y, int textureSize)
		{
			PCTerrainGridTile tile = null;
			var tilesCountX = TilesCountX;
			var tilesCountY = TilesCountY;
			float normalize = textureSize;
			x = (int)((x + 0.5f) / normalize * tilesCountX);
			y = (int)((y + 0.5f) / normalize * tilesCountY);
			
			if (x >= 0 && y >= 0 && x < tilesCountX && y < tilesCountY)
			{
				tile = Tiles[x, y];
			}

			return tile;
		}

		/// <summary>
		/// Same mapping as GetTileByTexture, but out-of-range indices are clamped to the edge tiles
		/// instead of returning null.
		/// </summary>
		public PCTerrainGridTile GetSafeTileByTexture(int x, int y, int textureSize)
		{
			var tilesCountX = TilesCountX;
			var tilesCountY = TilesCountY;
			float normalize = textureSize;
			x = (int)((x + 0.5f) / normalize * tilesCountX);
			y = (int)((y + 0.5f) / normalize * tilesCountY);
			if (x < 0) x = 0;
			else if (x >= tilesCountX) x = tilesCountX - 1;
			if (y < 0) y = 0;
			else if (y >= tilesCountY) y = tilesCountY - 1;
			return Tiles[x, y];
		}

		public bool GetTileByGlobalIndex(int tX, int tY, out PCTerrainGridTile tile)
		{
			// Converts a global index to a local one, e.g. offset 128 and global 130 give local 2.
			tX -= SectionTileIndexOffset_X;
			tY -= SectionTileIndexOffset_Y;
			return GetTileByLocalIndex(tX, tY, out tile);
		}

		public bool GetTileByLocalIndex(int tX, int tY, out PCTerrainGridTile tile)
		{
			tile = null;
			// Returns false with a null tile for any index outside this section.
			if (tX < 0 || tY < 0 || tX >= TilesCountX || tY >= TilesCountY)
				return false;
			tile = Tiles[tX, tY];
			return true;
		}
		
		public PCTerrainGridTile GetTileAtGlobalPos(float fx, float fz)
		{
			fx -= SectionPositionOffset.x;
			fz -= SectionPositionOffset.y;
			return GetTileAtLocalPos(fx, fz);
		}
		
		public PCTerrainGridTile GetTileAtLocalPos(float fx, float fz)
		{
			// Rounds from the tile centre, and halfway values round to even. With 4 units per
			// tile, fx = 8 gives 1.5 → 2, and fx = 12 gives 2.5 → 2.
			int x = Mathf.RoundToInt((fx - UnitsPerTile * 0.5f) / UnitsPerTile);
			int y = Mathf.RoundToInt((fz - UnitsPerTile * 0.5f) / UnitsPerTile);
			if (x < 0 || y < 0 || x >= TilesCountX || y >= TilesCountY)
				return null;

			return Tiles[x, y];
		}
		
		public PCTerrainGridTile GetSafeTileAtGlobalPos(float fx, float fz)
		{
			fx -= SectionPositionOffset.x;
			fz -= SectionPositionOffset.y;
			return GetSafeTileAtLocalPos(fx, fz);
		}

		public PCTerrainGridTile GetSafeTileAtLocalPos(float fx, float fz)
		{
			int unitsPerTile = UnitsPerTile;
			float fUnitsPerTile = unitsPerTile;
			int tilesCountX = TilesCountX;
			int tilesCountY = TilesCountY;
			
			// Clamping keeps x and y inside the grid, so once Tiles exists this returns an edge
			// tile instead of null.
			int x = Mathf.Clamp(Mathf.RoundToInt((fx - fUnitsPerTile * 0.5f) / unitsPerTile), 0, tilesCountX - 1);
			int y = Mathf.Clamp(Mathf.RoundToInt((fz - fUnitsPerTile * 0.5f) / unitsPerTile), 0, tilesCountY - 1);
			if (x < 0 || y < 0 || x >= tilesCountX || y >= tilesCountY)
				return null;

			return Tiles[x, y];
		}

		//This one just simply looking for tile for given global position:
		public PCTerrainGridTile GetTileAtPos(Vector3 pos)
		{
			return GetTileAtGlobalPos(pos.x, pos.z);
		}

		//This one just simply looking for tile for given global position:
		public PCTerrainGridTile GetSafeTileAtPos(Vector3 pos)
		{
			return GetSafeTileAtGlobalPos(pos.x, pos.z);
		}

		/// <summary>
		/// Constructors mostly calls this method to fill tiles color pixel array cache for building range:
		/// </summary>
		public void AddRangeToInteractionTexture(IEnumerable<PCTerrainGridTile> tilesInRange, PCBuildingRange.RangeType rangeType)
		{
			switch (rangeType)
			{
				case PCBuildingRange.RangeType.Active:
					// Colors defined in Range Controllers.
					AddRangeToInteractionTexture(tilesInRange, TerrainGridManager.BuildingRangeActive.GetColorForShader());
					break;
				case PCBuildingRange.RangeType.Full:
					AddRangeToInteractionTexture(tilesInRange, TerrainGridManager.BuildingRangeFull.GetColorForShader());
					break;
			}
		}
		
		/// <summary>
		/// This one can be used by logic scanning onedimentional or multidimentional array, like turrets visible range:
		/// </summary>
		public void AddRangeToInteractionTexture(IEnumerable<PCTerrainGridTile> tilesInRange, Color color)
		{
			if (tilesInRange != null && tilesInRange.Any())
			{
				foreach (var tile in tilesInRange)
				{
					TryUpdateInteractionPixelForTile(tile, color);
				}
			}
		}

		public bool CanUpdateInteractionPixelForTile(PCTerrainGridTile tile)
		{
			return tile.CanUpdateInteractionPixelForTile();
		}
		
		/// <summary>
		/// Rejects tiles of other sections; the single flag is passed to both of the tile's check
		/// parameters.
		/// </summary>
		public bool TryUpdateInteractionPixelForTile(PCTerrainGridTile tile, Color color, bool checkWasReadyToClear = false)
		{
			if (tile.ParentSection != this) return false;

			return tile.TryUpdateInteractionPixel(color, 
				checkWasReadyToClear, checkWasReadyToClear);
		}

		/// <summary>
		/// Sets every recorded range pixel in the cache to transparent black, pushes the whole
		/// cache to the texture, flags it for upload and forgets the coordinates.
		/// </summary>
		public void ClearInteractionPixelsForRanges()
		{
			int allRangesPixelsOnTextureCount = InteractionTexturePixelsForRanges.Count;
			if (allRangesPixelsOnTextureCount > 0)
			{
				Color emptyPixel = new Color(0, 0, 0, 0);

				for (int i = allRangesPixelsOnTextureCount - 1; i >= 0; i--)
				{
					var pixel = InteractionTexturePixelsForRanges[i];
					InteractionTextureArrayCache[pixel.y * TilesCountX + pixel.x] = emptyPixel;
				}

				SetPixelsFromCacheToTextureBeforeApply();
				OnInteractionTextureChanged();
				InteractionTexturePixelsForRanges.Clear();
			}
		}

		/// <summary>
		/// Hands the selected tiles to the restore queue, lets each tile clear its own pixel, flags
		/// the texture and empties the selection. The ready flag ends up false even when there was
		/// nothing to clear.
		/// </summary>
		public void ClearInteractionPixelsForSelection()
		{
			int allPixelsOnTextureCount = InteractionTexturePixelsForSelection.Count;

			if (allPixelsOnTextureCount > 0)
			{
				InteractionTexturePixelsToClear.Clear();
				InteractionTexturePixelsToClear.AddRange(InteractionTexturePixelsForSelection);

				// clear on texture only where color pixels are set
				for (int i = allPixelsOnTextureCount - 1; i >= 0; i--)
				{
					InteractionTexturePixelsForSelection[i].ClearInteractionPixel();
				}
				
				OnInteractionTextureChanged();
				InteractionTexturePixelsForSelection.Clear();
			}

			InteractionTextureForSelectionReadyToClear = false;
		}

		private void ClearInteractionPixels(bool forceAll = false)
		{
			// The forced path writes the controller's clear array straight into the texture
			// without touching the cache, and drops the range and selection lists.
			if (forceAll)
			{
				InteractionTexture.SetPixels(TerrainGridController.ClearInteractionTextureArray);
				InteractionTextureReadyToApply = true;

				DoRefreshRangesOnInteractionTexture = false;
				InteractionTexturePixelsForRanges.Clear();
				InteractionTexturePixelsForSelection.Clear();
				return;
			}

			// The normal path clears ranges through the cache, then drops the selection list and
			// the restore queue without restoring their pixels.
			ClearInteractionPixelsForRanges();
			InteractionTexturePixelsForSelection.Clear();
			InteractionTexturePixelsToClear.Clear();
		}

		/// <summary>
		/// Must run before Initialize for CreateTiles to use the precalculated data; otherwise
		/// HasPrecalculatedData is evaluated without it.
		/// </summary>
		public void SetPrecalculatedData(PCTerrainGridPrecalculatedMapData precalculatedMapData, int sectionDataIndex)
		{
			_PrecalculatedMapData = precalculatedMapData;
			PrecalculatedMapDataSectionID = sectionDataIndex;
		}

		/// <summary>
		/// Acts only when the terrain has both tree prototypes and tree instances. It regenerates
		/// the grass textures, shows the grass effect and stops the terrain drawing its own trees.
		/// </summary>
		public void ConvertTerrainTreesToNewGroundGrassEffect()
		{
			if (!ExistTreesInTerrain())
				return;

			RefreshThisTerrain();
			var terrain = ThisTerrain;

			GenerateGroundGrassEffect(true);
			if (GroundGrassEffectObject)
			{
				GroundGrassEffectObject.SetActive(true);
				terrain.drawTreesAndFoliage = !GroundGrassEffectObject.activeSelf;
			}
		}

		/// <summary>
		/// Flips the grass effect and sets tree drawing to the opposite state, so one of the two is
		/// shown.
		/// </summary>
		public void SwitchGroundGrassEffectAndTerrainTrees()
		{
			if (!GroundGrassEffectObject)
				return;

			RefreshThisTerrain();
			var terrain = ThisTerrain;

			ToggleGroundGrassEffect();
			terrain.drawTreesAndFoliage = !GroundGrassEffectObject.activeSelf;
		}

		public void GenerateGroundGrassEffect()
		{
			GenerateGroundGrassEffect(false);
		}

		public void GenerateGroundGrassEffect(bool forceSaveTextures)
		{
			TryApplyGroundGrassEffect(forceSaveTextures, forceSaveTextures);
		}
		
		/// <summary>
		/// With forceSaveTextures, the heightmap is fetched once here; the ground call then
		/// receives false for the heightmap and forces only the grass map.
		/// </summary>
		public void TryApplyGrassEffects(bool forceSaveTextures = false)
		{
			if (forceSaveTextures)
				SaveTerrainHeightmapToFile();
			
			TryApplyGroundGrassEffect(false, forceSaveTextures);
			TryApplyUnderWaterGrassEffect();
		}

		private void TryApplyGroundGrassEffect()
		{
			TryApplyGroundGrassEffect(false, false);
		}

		/// <summary>
		/// Fetches the textures only when they are forced or missing, binds whichever ones exist,
		/// then calls Reinit so the effect restarts with them.
		/// </summary>
		private void TryApplyGroundGrassEffect(bool forceSaveHeightMapTexture, bool forceSaveGrassMapTexture)
		{
			if (!GroundGrassEffectObject)
				return;
			
			var vfxGraph = GroundGrassEffectObject.GetComponent<VisualEffect>();
			if (!vfxGraph)
				return;
			
			if (forceSaveHeightMapTexture || !HeightMapTexture)
				SaveTerrainHeightmapToFile();
			
			if (forceSaveGrassMapTexture || !GrassMapTexture)
				SaveGrassMapToFile();
			
			if (GrassMapTexture)
				vfxGraph.SetTexture("SplatMap", GrassMapTexture);
			
			if (HeightMapTexture)
				vfxGraph.SetTexture("HeightMap", HeightMapTexture);
			vfxGraph.Reinit();
		}

		/// <summary>
		/// Binds the mask texture only when one is given, while the offset and world size are
		/// always set before the effect restarts.
		/// </summary>
		public void TrySetOnTileObjectsMaskToGrassEffect(Texture onTileObjectsMaskTexture, Vector2 maskOffset, Vector2 maskSize)
		{
			if (!GroundGrassEffectObject)
				return;
			
			var vfxGraph = GroundGrassEffectObject.GetComponent<VisualEffect>();
			if (!vfxGraph)
				return;
			
			if (onTileObjectsMaskTexture)
				vfxGraph.SetTexture("ObjectsMaskTexture", onTileObjectsMaskTexture);
			vfxGraph.SetVector2("ObjectsMaskOffset", maskOffset);
			vfxGraph.SetVector2("ObjectsMaskWorldSize", maskSize);
			
			vfxGraph.Reinit();
		}

		public void ToggleGroundGrassEffect()
		{
			if (!GroundGrassEffectObject)
				return;

			GroundGrassEffectObject.gameObject.SetActive(!GroundGrassEffectObject.activeSelf);
		}

		public bool DrawTreesAndFoliageEnabled()
		{
			RefreshThisTerrain();
			var terrain = ThisTerrain;
			return terrain.drawTreesAndFoliage;
		}

		public bool ExistTreesInTerrain()
		{
			RefreshThisTerrain();
			var terrain = ThisTerrain;
			var terrainData = terrain.terrainData;
			int treePrototypesCount = terrainData.treePrototypes.Length;
			int treeInstancesCount = terrainData.treeInstanceCount;

			return treePrototypesCount > 0 && treeInstancesCount > 0;
		}

		/// <summary>
		/// After DestroyImmediate the reference reads as null, so later grass calls return early;
		/// tree drawing comes back only if the terrain has trees.
		/// </summary>
		public void RemoveGroundGrassEffect()
		{
			if (!GroundGrassEffectObject)
				return;

			DestroyImmediate(GroundGrassEffectObject);

			if (ExistTreesInTerrain())
			{
				RefreshThisTerrain();
				var terrain = ThisTerrain;
				terrain.drawTreesAndFoliage = true;
			}
		}

		public void GenerateUnderWaterGrassEffect()
		{
			TryApplyUnderWaterGrassEffect();
		}

		private void TryApplyUnderWaterGrassEffect()
		{
			if (!UnderWaterGrassEffectObject)
				return;

			var vfxGraph = UnderWaterGrassEffectObject.GetComponent<VisualEffect>();
			if (!vfxGraph)
				return;

			if (!HeightMapTexture)
				SaveTerrainHeightmapToFile();

			if (HeightMapTexture)
				vfxGraph.SetTexture("HeightMap", HeightMapTexture);

			vfxGraph.Reinit();
		}

		public void ToggleUnderWaterGrassEffect()
		{
			if (!UnderWaterGrassEffectObject)
				return;

			RefreshThisTerrain();
			var terrain = ThisTerrain;
			UnderWaterGrassEffectObject.gameObject.SetActive(!UnderWaterGrassEffectObject.activeSelf);
		}

		public void RemoveUnderWaterGrassEffect()
		{
			if (!UnderWaterGrassEffectObject)
				return;

			DestroyImmediate(UnderWaterGrassEffectObject);
		}

		/// <summary>
		/// No file is written here: it stores the terrain's heightmapTexture, the GPU RenderTexture
		/// of the heightmap that Unity exposes, and marks HeightMapIsRuntimeRenderTexture as true.
		/// </summary>
		public void SaveTerrainHeightmapToFile()
		{
			RefreshThisTerrain();

			var terrain = ThisTerrain;
			if (!terrain)
				return;

			TerrainData terrainData = terrain.terrainData;
			
			HeightMapTexture = terrainData.heightmapTexture;
			HeightMapIsRuntimeRenderTexture = true;
		}

		public string GetTerrainHeightMapPathForTerrainName(string terrainName)
		{
			// Builds a path from PCLevelGeneratorLoader.TerrainsDataPath, the terrain name and a
			// fixed suffix.
			return PCLevelGeneratorLoader.TerrainsDataPath + terrainName + "_HeightMap.png";
		}

		public void SaveGrassMapToFile()
		{
		}

		public string GetGrassMapPathForTerrainName(string terrainName)
		{
			// Builds the grass map path the same way as the heightmap path, with a different
			// suffix.
			return PCLevelGeneratorLoader.TerrainsDataPath + terrainName + "_GrassMap.png";
		}
	}
}
