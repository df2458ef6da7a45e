/*
 * Holds the terrain grid configuration as a ScriptableObject asset: grid and object materials,
 * color swatches, outline and area-effect styles, per-context VisualSets, effect prefabs,
 * billboard icons, terrain size, slope and height limits, and physics masks. All SetGridMaterial*
 * and Update*Array calls write shader parameters through TerrainGridMaterialToUpdate_Runtime,
 * which picks its material on first read. UpdateColorSwatchTexture bakes ColorSwatches and
 * OutlineStyles into 256-entry lookup textures, using each dictionary key as the pixel index.
 * CleanupTerrainDataBuffer writes each terrain's default heights and splat maps back from
 * TerrainDataBuffer before cleaning the buffer up. SetRandomSeedForStructureRotation seeds Unity's
 * global random generator from a world position.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.Buildings;
using PC.WorldView;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using System.Diagnostics;
using System;
using IXRANEX;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace PC.TerrainGrid
{
	[CreateAssetMenu(fileName = "PCTerrainGridManager", menuName = "PC/TerrainGridManager")]
	public class PCTerrainGridManager : PCManagerWithState<PCTerrainGridManagerState>
	{
		#region singleton

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStaticFieldsOnGameStart()
		{
		}

		#endregion

		/// <summary>
		/// Created lazily by WorldObjectGridCoords_Temp and destroyed by Dispose, after which it is
		/// null again, so the next read creates a fresh instance.
		/// </summary>
		private PCWorldObjectGridCoords _WorldObjectGridCoords_Temp;
		/// <summary>
		/// Temporary used only for creaation coords in process of settlements creature
		/// After creatures started, the only objects created with help of pool should use coords from pool
		/// </summary>
		public PCWorldObjectGridCoords WorldObjectGridCoords_Temp
		{
			get
			{
				// SafeIsUnityNull also treats a destroyed Unity object as null, so an instance
				// destroyed elsewhere is replaced rather than returned.
				if (_WorldObjectGridCoords_Temp.SafeIsUnityNull())
				{
					// We create lost GridCoords (not inside pooling system or applying data from _WorldObjectGridCoordsPrefab into them pool) only for temporary using
					// In all other cases such changes would do problems
					_WorldObjectGridCoords_Temp = PoolingManager.Create<PCWorldObjectGridCoords>(this);
				}

				return _WorldObjectGridCoords_Temp;
			}
		}

		/// <summary>
		/// The field: target puts SerializeField on the property's backing field, so the value is
		/// serialized while the setter stays private.
		/// </summary>
		[field: SerializeField]
		public bool GridMaterialOnAnotherTerrain { get; private set; } = true;

		[field: SerializeField]
		public bool OverrideMaterialOnTerrainWithSimple { get; private set; } = true;

		public Material TerrainGenerationShaderMaterial;
		public Material SimpleTerrainMaterial;
		public Material DefaultTerrainMaterial;

		public Material TerrainMaterialWithGrid;
		public Material GroundMaterialWithGrid;
		public Material TerrainGridMaterialToUpdate;
		[NonSerialized]
		private Material TerrainMaterialWithGrid_InEditMode_Instance;
		[NonSerialized]
		private Material TerrainMaterialWithGrid_Runtime_Instance;
		[NonSerialized]
		private Material TerrainGridMaterialToUpdate_Runtime_Instance;
		/// <summary>
		/// Returns the TerrainGridMaterialToUpdate asset itself, not a separate per-mode instance.
		/// </summary>
		public Material TerrainMaterialWithGrid_InEditMode
		{
			get
			{
				return TerrainGridMaterialToUpdate;
			}
		}
		/// <summary>
		/// Returns the TerrainMaterialWithGrid asset itself.
		/// </summary>
		public Material TerrainMaterialWithGrid_Runtime
		{
			get
			{
				return TerrainMaterialWithGrid;
			}
		}
		/// <summary>
		/// Chooses the material once and caches it: with GridMaterialOnAnotherTerrain or
		/// OverrideMaterialOnTerrainWithSimple set it is TerrainGridMaterialToUpdate, otherwise
		/// TerrainMaterialWithGrid. Changing either flag after the first read does not switch it.
		/// The cache holds a reference, so every setter below writes into that material.
		/// </summary>
		public Material TerrainGridMaterialToUpdate_Runtime
		{
			get
			{
				// Unity's == also reports a destroyed material as null, which makes the choice run
				// again.
				if (TerrainGridMaterialToUpdate_Runtime_Instance == null)
				{
					if (GridMaterialOnAnotherTerrain || OverrideMaterialOnTerrainWithSimple)
					{
						TerrainGridMaterialToUpdate_Runtime_Instance = TerrainGridMaterialToUpdate;
					}
					else
					{
						TerrainGridMaterialToUpdate_Runtime_Instance = TerrainMaterialWithGrid_Runtime;
					}
				}
				return TerrainGridMaterialToUpdate_Runtime_Instance;
			}
		}
		
		
		[Header("Other Materials")]
		public Material BuildingObjectMaterial;
		public Material SolidObjectMaterial;

		/// <summary>
		/// Each key becomes a pixel index in the 256-entry array of UpdateColorSwatchTexture, so
		/// keys must lie in 0 to 255.
		/// </summary>
		[SerializeField]
		public Dictionary<int, TileColorSwatch> ColorSwatches = new();

		/// <summary>
		/// Keys become pixel indices in UpdateOutlineSetsTexture and share the 0 to 255 limit of
		/// ColorSwatches.
		/// </summary>
		[SerializeField]
		[HeaderAttribute("Area Outline styles")]
		public Dictionary<int, OutlineStyle> OutlineStyles = new();
		
		[SerializeField]
		[HeaderAttribute("Area effects with parameters")]
		public Dictionary<int, AreaEffectStyle> AreaEffects = new();

		[SerializeField]
		public List<Material> AnotherMaterialsWithGridParameters;

		[SerializeField]
		public List<Material> TimeBasedMaterials;

		[SerializeField]
		public List<TerrainLayer> AvailableTerrainLayers;
		
		public Texture2D ColorSwatchesTexture;
		public Texture2D OutlineSetsTexture;
		/// <summary>
		/// Sorted copy of ColorSwatches built on first read of SortedColorSwatches; setting it to
		/// null forces a rebuild after swatches change.
		/// </summary>
		private SortedDictionary<int, TileColorSwatch> _SortedColorSwatches;

		public const float AreaEffectsMax = 1f;

		public const float NoneAreaEffectFloatIndex = 0f;

		public const float UnavailableAreaEffectFloatIndex = 1f;
		
		[HeaderAttribute("=== Visual Sets Per Context ===")]
		[Header("Deposit Groups")]
		public VisualSet DepositGroupRangeInView;
		public VisualSet DepositGroupRangeAvailableHighlighted;
		public VisualSet DepositGroupRangeAvailableSelected;
		public VisualSet DepositGroupRangeAvailableToSet;
		public VisualSet DepositGroupRangeAvailableToSetHighlightedAnother;
		public VisualSet DepositGroupRangeAvailableToSetButCollideWithAnother;
		public VisualSet DepositGroupRangeUnavailableToSet;
		public VisualSet DepositGroupRangeUnavailableBecauseOfEmptyArea;
		public VisualSet DepositGroupRangeUnavailableBecauseOfEmptyDeposit;
		public VisualSet DepositGroupRangeUnavailableBecauseOfEmptyDepositHighlighted;
		public VisualSet DepositGroupRangeUnavailableBecauseOfEmptyDepositSelected;
		
		[Header("Deposits View")]
		public VisualSet DepositsViewAvailableTile;
		public VisualSet DepositsViewAvailableBuilding;
		public VisualSet DepositsViewAvailableAndHighlightedTile;
		public VisualSet DepositsViewAvailableAndHighlightedBuilding;
		public VisualSet DepositsViewAvailableAndSelectedTile;
		public VisualSet DepositsViewAvailableAndSelectedBuilding;
		public VisualSet DepositsViewAvailableTileButCollideWithNewToSet;
		public VisualSet DepositsViewAvailableBuildingButCollideWithNewToSet;
		public VisualSet DepositsViewUnavailableTile;
		public VisualSet DepositsViewUnavailableBuilding;
		public VisualSet DepositsViewUnavailableAndHighlightedTile;
		public VisualSet DepositsViewUnavailableAndHighlightedBuilding;
		public VisualSet DepositsViewUnavailableAndSelectedTile;
		public VisualSet DepositsViewUnavailableAndSelectedBuilding;
		
		[Header("Electricity Grid View")]
		public VisualSet ElectricityViewRangeGeneratorBuilding;
		public VisualSet ElectricityViewRangeConnectedBuilding;
		public VisualSet ElectricityViewRangeUnconnectedBuilding;
		public VisualSet ElectricityViewRangeRelatedBuilding;
		
		[Header("Building View")]
		public VisualSet BuildingAvailableTile;
		public VisualSet BuildingAvailableButNoMaterialsTile;
		public VisualSet BuildingUnavailableTile;
		public VisualSet BuildingDefaultStateView;
		public VisualSet BuildingConstructionStateView;
		public VisualSet BuildingWarningStateView;
		public VisualSet BuildingHighlightedByRange;
		
		
		[Header("Road Demolish View")]
		public VisualSet RoadAvailableToDeconstructTile;
		public VisualSet NoRoadToDeconstructTile;
		public VisualSet RoadUnavailableToDeconstructTile;
	
		public VisualSet BuildingRangeFull;
		public VisualSet BuildingRangeActive;

		[Header("Warehouse Range")] 
		public VisualSet WarehouseBlueprintRangeColorIndex;
		public VisualSet WarehouseRangeHighlightedColorIndex;
		public VisualSet WarehouseRangeSelectedColorIndex;
		public VisualSet InactiveWarehouseRangeSelectedColorIndex;
		
		public VisualSet BuildingServiceSelected;
		public VisualSet BuildingServiceReadyToSet;
		
		[Header("Ranges")]
		public Color BuildingServiceIconColor = new Color(0.2f, 0.5f, 1f);
		
		[Header("Cluster")]
		public VisualSet ClusterDividingWallInView;
		public VisualSet ClusterDividingWallHighlighted;
		public VisualSet ClusterDividingWallSelected;

		public bool DoUpdateColorSwatchTexture;

		public GameObject SpawnBuildingEffectObject;
		public GameObject UpgradeBuildingEffectObject;
		public GameObject BuildingStructureEffectObject;
		public GameObject BuildingRoadEffectObject;
		
		public GameObject BuildingConstructionFinishedEffectObject;
		public GameObject BuildingRoadConstructionFinishedEffectObject;
		
		public GameObject BuildingDeconstructionFinishedEffectObject;
		public GameObject BuildingRoadDeconstructionFinishedEffectObject;
		
		public GameObject GatheringResourcesEffectObject;
		public GameObject DemountingEffectObject;
		
		public GameObject POIEffectObject;
		
		public GameObject BuildingClosedEffectObject;
		public GameObject EpidemicEffectObject;

		public GameObject GroundGrassEffectPrefab;
		public GameObject UnderWaterGrassEffectPrefab;

		[SerializeField]
		public PCBillboardsIcons BillboardIconsCollection;

		public Sprite SickCitizenIcon => BillboardIconsCollection.SickCitizenIcon;
		public Sprite ManagingCollectionAreaIcon => BillboardIconsCollection.ManagingCollectionAreaIcon;
		public Sprite DefaultDeconstructionIcon => BillboardIconsCollection.DefaultDeconstructionIcon;
		public Sprite ResourceGatheringWorkforceIcon => BillboardIconsCollection.ResourceGatheringWorkforceIcon;
		public Sprite DerelictResourceGatheringWorkforceIcon => BillboardIconsCollection.DerelictResourceGatheringWorkforceIcon;
		public Sprite PointOfInterestIcon => BillboardIconsCollection.PointOfInterestIcon;

		public Sprite PointOfInterestQuestIcon => BillboardIconsCollection.PointOfInterestQuestIcon;
		public Sprite RepeatableIcon => BillboardIconsCollection.RepeatableIcon;
		public Sprite ApproachingIcon => BillboardIconsCollection.ApproachingIcon;
		public Sprite TransmissionReady => BillboardIconsCollection.TransmissionReady;

		[Header("Settings")]
		public int LegacyTerrainSize = 200;
		public int TerrainSize = 200;
		public float MaxTerrainHeight = 500f;

		/// <summary>
		/// Tile edge length in world units; UpdateGridMaterialUnitsPerTile uses it as the grid
		/// pattern tiling and passes it to the other grid materials and to the water manager.
		/// </summary>
		[Range(1,10)]
		public int UnitsPerTile = 5;
		public float LegacyUnitsPerTile = 5f;
		public float LegacyWorldRescaler = 1f;
		/// <summary>
		/// Modulus for the position-based seed in SetRandomSeedForStructureRotation; being static,
		/// it is shared by all instances of this asset.
		/// </summary>
		public static int TerrainSizeForRandInitState = 200;
		public static int StaticUnitsPerTile = 2;
		
		public Vector3 BillboardLabelOffset = new Vector3(0f, 5f, 0f);
		public Vector3 AdditionalBillboardLabelOffset = new Vector3(0f, 2.5f, 0.0f);
		
		public bool CountRangesFromHalfTile = true;

		public float MaxGroundsAngleAllowingForAnything = 90;

		public float MaxGroundsAngleAllowingConstruction = 10;
		public float MaxGroundsAngleAllowingRoads = 15;
		public float MaxGroundsAngleAllowingBridges = 90;
		public float MaxGroundsAngleAllowingResourcesArea = 20;
		public float MaxGroundsAngleAllowingWorkersWalk = 25;

		public float MaxHeightDifferenceAllowingToConstruction = 1.5f;
		[Tooltip("ex. For Pier")]
		public float MaxDistanceToWaterAllowingToConstruction = 10f;
		public float MaxHeightDifferenceAllowingWorkersWalk = 1.5f;

		public int ExcludeLastLayersCount = 2;

		public float DepthOfStructureFoundation = 0.1f;
		public float BridgeHeightAboveWater = 0.2f;

		public bool RoadsGenerationEnabled = true;
		public int RoadWidthTilesCount = 2;

		public int TerrainLayerIndex = 8;
		public int RoofTopLayerIndex = 17;

		[Header("Physic masks")]
		public LayerMask BuildingTopMask = 17;
		public LayerMask PlayableObjectsMask = 8;
		public LayerMask GroundMask = 8;
		public LayerMask PlayableGroundMask = 8;
		public LayerMask CitizenClimbAndWalkGroundMask = 8;
		public LayerMask CitizenLadderClimbGroundMask = 8;
		public LayerMask ObstacleMask = 5;
		public LayerMask WaterShorelineLayersMask = 5;
		public LayerMask MainSelectionMask = 8;

		public Vector3 SunRotationAxis = new Vector3(-0.5f, 1f, 1f);
		public float DayDurationInSeconds = 100f;

		public float DefaultRaycastDistance = 10000f;
		public float DefaultRaycastHeight = 1000f;
		public float DefaultRaycastTileSampleSpread = 0.3f;

		[SerializeField] public PCBuildingManager BuildingManager;
		[SerializeField] public PCBuildingDerelictModulesDataManager DerelictModulesDataManager;
		[SerializeField] public PCWaterManager WaterManager;

		/// <summary>
		/// Excluded from Json.NET serialization by JsonIgnore; CleanupTerrainDataBuffer restores
		/// terrains from it.
		/// </summary>
		[SerializeField]
		[JsonIgnore]
		public PCTerrainDataBuffer TerrainDataBuffer;
		public Stopwatch CreateTerrainDataBufferWatch;
		/// <summary>
		/// Created on the first cleanup and restarted on later ones, so each log line reports only
		/// that call's duration.
		/// </summary>
		private Stopwatch CleanupTerrainDataBufferWatch;

		[SerializeField]
		public BuildingBlockComponent BuildingBlockComponentPrefab;
		[SerializeField]
		public RoadBlockComponent RoadBlockComponentPrefab;
		[SerializeField]
		public ResourcesBlockComponent ResourcesBlockComponentPrefab;
		[SerializeField]
		public DecorationBlockComponent DecorationBlockComponentPrefab;
		[SerializeField]
		public PCSpawnerBlock SpawnerBlockPrefab;

		/// <summary>
		/// These multipliers weight the x and z parts of the seed differently, so swapping x and z
		/// usually gives a different seed.
		/// </summary>
		private const int RandomSeedForStructureRotationXModificator = 7;
		private const int RandomSeedForStructureRotationZModificator = 256;
		/// <summary>
		/// Seeds Unity's global Random from a position, so the same spot always yields the same
		/// sequence, and every later Random call is affected until something reseeds it. Adding
		/// interval (200 * 100 = 20000) keeps coordinates above -20000 positive before the modulo.
		/// Example with multiplier 1: x = 12.3 gives round(20012.3 * 100) / 100 = 20012, % 200 =
		/// 12, * 7 = 84; z = -4.7 gives 19995 % 200 = 195, * 256 = 49920; seed = 50004. Positions
		/// 200 units apart on an axis share that axis part.
		/// </summary>
		public static void SetRandomSeedForStructureRotation(Vector3 position, int multiplier = 1)
		{
			int randomModVal = TerrainSizeForRandInitState;
			int interval = randomModVal * 100;
			int xPart = Mathf.RoundToInt(Mathf.Abs(position.x + interval) * 100) / 100 % randomModVal * (RandomSeedForStructureRotationXModificator * multiplier);
			int zPart = Mathf.RoundToInt(Mathf.Abs(position.z + interval) * 100) / 100 % randomModVal * (RandomSeedForStructureRotationZModificator * multiplier);
			Random.InitState(xPart + zPart);
		}

		/// <summary>
		/// Uploads the array only when count is positive but always sets the count, so count 0
		/// hides all ranges while the old array stays on the material. Unity fixes a material's
		/// array length on the first SetVectorArray, so later, longer arrays are limited to that
		/// length.
		/// </summary>
		public void UpdateGridMaterialRangesArray(Vector4[] rangesArray, int count)
		{
			if (count > 0)
			{
				TerrainGridMaterialToUpdate_Runtime.SetVectorArray(ShaderPropertyIDs.RangesArray, rangesArray);
			}
			
			TerrainGridMaterialToUpdate_Runtime.SetInt(ShaderPropertyIDs.RangesCount, count);
		}
		
		/// <summary>
		/// Positions and colors are uploaded together and one count covers both, so the two arrays
		/// must be index-aligned; count 0 behaves as in UpdateGridMaterialRangesArray.
		/// </summary>
		public void UpdateGridMaterialLinesArray(Vector4[] linesArray, Vector4[] linesColorArray, int count)
		{
			if (count > 0)
			{
				TerrainGridMaterialToUpdate_Runtime.SetVectorArray(ShaderPropertyIDs.LinesArray, linesArray);
				TerrainGridMaterialToUpdate_Runtime.SetVectorArray(ShaderPropertyIDs.LinesColorArray, linesColorArray);
			}
			
			TerrainGridMaterialToUpdate_Runtime.SetInt(ShaderPropertyIDs.LinesCount, count);
		}
		
		
		public void SetGridMaterialTexture(int textureNameID, Texture texture)
		{
			TerrainGridMaterialToUpdate_Runtime.SetTexture(textureNameID, texture);
		}
		
		public void SetGridMaterialTextureArray(int textureNameID, Texture2DArray textureArray)
		{
			TerrainGridMaterialToUpdate_Runtime.SetTexture(textureNameID, textureArray);
		}
		
		/// <summary>
		/// These one-line setters all target the lazily chosen runtime grid material, so whichever
		/// setter runs first fixes which material that is.
		/// </summary>
		public void SetGridMaterialTextureScale(int textureNameID, Vector2 scale) => TerrainGridMaterialToUpdate_Runtime.SetTextureScale(textureNameID, scale);
		public void SetGridMaterialTextureOffset(int textureNameID, Vector2 offset) => TerrainGridMaterialToUpdate_Runtime.SetTextureOffset(textureNameID, offset);
		public void SetGridMaterialInt(int intNameID, int intValue) => TerrainGridMaterialToUpdate_Runtime.SetInt(intNameID, intValue);
		public void SetGridMaterialFloat(int floatNameID, float floatValue) => TerrainGridMaterialToUpdate_Runtime.SetFloat(floatNameID, floatValue);
		public void SetGridMaterialVector(int vectorNameID, Vector4 vectorValue) => TerrainGridMaterialToUpdate_Runtime.SetVector(vectorNameID, vectorValue);
		

		public bool TerrainHeightMapModificationEnabled = false;
		public const bool TerrainSplatMapModificationSupported = false;
		private bool _TerrainSplatMapModificationEnabled;
		/// <summary>
		/// TerrainSplatMapModificationSupported is a false constant, so this is always false and
		/// TerrainModificationEnabled reduces to TerrainHeightMapModificationEnabled.
		/// </summary>
		public bool TerrainSplatMapModificationEnabled
		{
			get { return _TerrainSplatMapModificationEnabled && TerrainSplatMapModificationSupported; }
		}

		public bool TerrainModificationEnabled => TerrainHeightMapModificationEnabled || TerrainSplatMapModificationEnabled;

		/// <summary>
		/// Destroys the temporary coords made by WorldObjectGridCoords_Temp and clears the field.
		/// The if uses Unity's object-to-bool check, so an already destroyed instance is skipped.
		/// </summary>
		public void Dispose()
		{
			if (_WorldObjectGridCoords_Temp)
			{
				VMScriptableObject.DestroyImmediate(_WorldObjectGridCoords_Temp);
				_WorldObjectGridCoords_Temp = null;
			}
		}

		/// <summary>
		/// Builds a key-ordered copy of ColorSwatches on first read and reuses it. Later edits to
		/// ColorSwatches are not seen until _SortedColorSwatches is reset to null.
		/// </summary>
		public SortedDictionary<int, TileColorSwatch> SortedColorSwatches
		{
			get
			{
				if (_SortedColorSwatches == null)
				{
					_SortedColorSwatches = new SortedDictionary<int, TileColorSwatch>();
					foreach (KeyValuePair<int, TileColorSwatch> pair in ColorSwatches)
					{
						_SortedColorSwatches.Add(pair.Key, pair.Value);
					}
				}

				return _SortedColorSwatches;
			}
		}

		public static void autoUpdateColorSwatchTexture()
		{
		}

		/// <summary>
		/// In play mode only, it raises DoUpdateColorSwatchTexture and drops the sorted cache so
		/// the cache reflects the current ColorSwatches. In edit mode it does nothing.
		/// </summary>
		private void AutoUpdateColorSwatchTexture()
		{
			if (Application.isPlaying)
			{
				DoUpdateColorSwatchTexture = true;
				_SortedColorSwatches = null;
			}
		}

		/// <summary>
		/// Rebuilds both lookup textures. Each swatch color goes to the pixel at its key, and keys
		/// without a swatch stay clear black (0,0,0,0); for example, key 3 mapped to red makes
		/// pixel 3 red. The flag and the sorted cache are cleared first, so a key outside 0 to 255
		/// throws with the flag already off and before the texture is touched.
		/// </summary>
		public void UpdateColorSwatchTexture()
		{
			DoUpdateColorSwatchTexture = false;

			var swatchColors = new Color[256];
			_SortedColorSwatches = null;
			foreach (var pair in ColorSwatches)
			{
				swatchColors[pair.Key] = pair.Value.Color;
			}
			// SetPixels fills the whole top mip level, so the texture must have exactly 256
			// pixels; Apply then uploads the change to the GPU.
			ColorSwatchesTexture.SetPixels(swatchColors);
			ColorSwatchesTexture.Apply();
			
			UpdateOutlineSetsTexture();
		}

		/// <summary>
		/// Writes each OutlineStyle, packed by GetColorForShader, into the pixel at its key, and
		/// unused pixels stay (0,0,0,0). It runs only from UpdateColorSwatchTexture.
		/// </summary>
		private void UpdateOutlineSetsTexture()
		{
			var outlineColors = new Color[256];
			
			foreach (var pair in OutlineStyles)
			{
				outlineColors[pair.Key] = pair.Value.GetColorForShader();
			}
			OutlineSetsTexture.SetPixels(outlineColors);
			OutlineSetsTexture.Apply();
		}

		/// <summary>
		/// Restores each terrain's default heightmap and splat maps from TerrainDataBuffer, then
		/// cleans the buffer up and logs the elapsed time. Restoring is skipped once the
		/// application has quit, but Cleanup still runs. An exception is logged and ends the
		/// restore loop, so later terrains stay unrestored while Cleanup still runs.
		/// </summary>
		public void CleanupTerrainDataBuffer()
		{
			Debug.Log("CleanupTerrainDataBuffer...");

			if (CleanupTerrainDataBufferWatch == null)
			{
				CleanupTerrainDataBufferWatch = new();
				CleanupTerrainDataBufferWatch.Start();
			}
			else CleanupTerrainDataBufferWatch.Restart();

			// Unity's object-to-bool check is false for a missing or destroyed buffer, which skips
			// both the restore and Cleanup.
			if (TerrainDataBuffer)
			{
				try
				{
					if (!PCGameController.wasApplicationQuit)
					{
						foreach (PCTerrainDataBuffer.RuntimeTerrainData runtimeData in TerrainDataBuffer.TerrainDefaultDataList)
						{
							// Skips null entries and entries whose TerrainData is missing or
							// destroyed.
							if (runtimeData == null || !runtimeData.TargetTerrainData) continue;
							runtimeData.DeserializeAsDefault();
							bool hasData = false;
							// Null or empty maps are not written, which leaves that part of the
							// terrain as it is; writes start at sample (0,0).
							if (runtimeData.HeightMap != null && runtimeData.HeightMap.Length > 0)
							{
								hasData = true;
								runtimeData.TargetTerrainData.SetHeights(0, 0, runtimeData.HeightMap);
							}

							if (runtimeData.SplatMaps != null && runtimeData.SplatMaps.Length > 0)
							{
								hasData = true;
								runtimeData.TargetTerrainData.SetAlphamaps(0, 0, runtimeData.SplatMaps);
							}

							// SyncHeightmap runs once per terrain after its writes and is skipped
							// when neither map was written.
							if (hasData)
							{
								runtimeData.TargetTerrainData.SyncHeightmap();
							}
						}
					}
				}
				catch (Exception e)
				{
					Debug.LogError(e);
				}

				// Outside the try, so it runs even after a logged exception or when the
				// application has quit.
				TerrainDataBuffer.Cleanup();
			}

			CleanupTerrainDataBufferWatch.Stop();
			Debug.Log("CleanupTerrainDataBuffer: " + CleanupTerrainDataBufferWatch.ElapsedMilliseconds + " ms");
		}

		/// <summary>
		/// Pushes tile scale and terrain size to the runtime grid material, to each non-null
		/// material in AnotherMaterialsWithGridParameters, and to WaterManager. With UnitsPerTile 5
		/// the grid pattern texture gets scale (5,5). The list and WaterManager must be assigned,
		/// because neither is null-checked.
		/// </summary>
		public void UpdateGridMaterialUnitsPerTile()
		{
			SetGridMaterialTextureScale(ShaderPropertyIDs.GridPatternTexture, new Vector2(UnitsPerTile, UnitsPerTile));
			SetGridMaterialInt(ShaderPropertyIDs.TerrainSize, TerrainSize);
			
			foreach (var material in AnotherMaterialsWithGridParameters)
			{
				if (material)
				{
					// Other materials get both values as floats, while the runtime grid material
					// gets TerrainSize as an int.
					material.SetFloat(ShaderPropertyIDs.UnitsPerTile, UnitsPerTile);
					material.SetFloat(ShaderPropertyIDs.TerrainSize, TerrainSize);

					if (material.HasProperty(ShaderPropertyIDs.FadeOutDistance))
					{
						var distance = material.GetFloat(ShaderPropertyIDs.FadeOutDistance);

						material.SetFloat(ShaderPropertyIDs.FadeOutDistance, distance);
					}
				}
			}

			WaterManager.SetGridSize(UnitsPerTile, TerrainSize);
		}

		/// <summary>
		/// One entry of ColorSwatches; only Color reaches the lookup texture, and Description is a
		/// multiline inspector text.
		/// </summary>
		[Serializable]
		public struct TileColorSwatch
		{
			[Multiline(2)]
			public string Description;
			public Color Color;

			void colorChanged()
			{
				PCTerrainGridManager.autoUpdateColorSwatchTexture();
			}
		}
		
		[Serializable]
		public struct OutlineStyle
		{
			[Multiline(2)]
			public string Description;
			
			public int ColorIndex;

			[Range(0, 256)] 
			public int Thin;
			
			public int OutlineEffectIndex;
			
			[Range(0,1f)]
			public float Intencity;
			
			/// <summary>
			/// Packs the style into one RGBA pixel by dividing each index by 256. Example:
			/// ColorIndex 3, Thin 128, OutlineEffectIndex 1 and Intencity 0.5 give (0.01171875,
			/// 0.5, 0.00390625, 0.5). Thin may reach 256, which maps to 1.
			/// </summary>
			public Color GetColorForShader()
			{
				return new Color(ColorIndex/256f, Thin/256f, OutlineEffectIndex / 256f, Intencity);
			}
		}
		
		[Serializable]
		public struct UnavailableAreaParameters
		{
			/// <summary>
			/// Always returns the zero vector; the struct holds no data.
			/// </summary>
			public Vector4 Parameters
			{
				get { return new Vector4(0, 0, 0, 0); }
			}
		}
		
		[Serializable]
		public struct VisualSet
		{
			public int ColorIndex;
			public int OutlineStyleIndex;
			public int EffectIndex;
			[Range(0,1f)]
			public float Intensity;

			/// <summary>
			/// Uses the same packing as OutlineStyle.GetColorForShader: ColorIndex 10 with
			/// Intensity 1 gives red 10/256 = 0.0390625 and alpha 1.
			/// </summary>
			public Color GetColorForShader()
			{
				return new Color(ColorIndex/256f, OutlineStyleIndex/256f, EffectIndex / 256f, Intensity);
			}
		}
		
		[Serializable]
		public struct AreaEffectStyle
		{
			[Multiline(2)]
			public string Description;
			
			public AreaEffectType EffectType;
			public UnavailableAreaParameters UnavailableAreaParams;

		}
		
		public enum AreaEffectType
		{
			None,
			UnavailableArea
		}
	}
}
