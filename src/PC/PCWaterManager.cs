/*
 * Holds the water level settings and writes them into shader properties on the listed materials.
 * SetNewWaterLevel stores the shallow, deep and visibility values, then pushes levels to the water
 * materials and to the other materials. SetGridSize writes tile and terrain sizes and rescales
 * shoreline tiling when the tile size changes. Per-day-phase water settings are read through the
 * day-phase settings singleton on each access.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.Rendering;
using IXRANEX;
using Zenject;

namespace PC {
	[CreateAssetMenu(fileName = "PCWaterManager", menuName = "PC/Water Manager")]
	public class PCWaterManager : VMSerializableScriptableObject, IWaterManager {
		[SerializeField] private float shallowWaterLevel;
		[SerializeField] private float deepWaterLevel;
		/// <summary>
		/// Default 11. It is written to the water shader negated, so 11 becomes -11.
		/// </summary>
		public float VisibilityDepth = 11f;
		
		public GameObject WaterUnderTerrainPrefab;
		
		
		public Material DefaultWaterMaterial;

		public List<Material> WaterMaterials;
		public List<Material> AnotherMaterialsWithWaterLevel;
		
		public float ShallowWaterLevel => shallowWaterLevel;
		public float DeepWaterLevel => deepWaterLevel;
		public PCDayPhaseSettingsManager DayPhaseSettingsManager => PCDayPhaseSettingsManager.Instance;
		public IReadOnlyDictionary<EDayPhase, DayPhaseWaterSettingsData> SettingsPerDayPhase =>
			DayPhaseSettingsManager.Water.GetSettingsPerDayPhase();

		public void SetNewWaterLevel(float newShallowWaterLevel, float newDeepWaterLevel, float newVisibilityDepth) {
			shallowWaterLevel = newShallowWaterLevel;
			deepWaterLevel = newDeepWaterLevel;
			VisibilityDepth = newVisibilityDepth;
			
			foreach (var waterMaterial in WaterMaterials) {
				// Unity's null check skips empty or destroyed material slots in the list.
				if (waterMaterial) {
					waterMaterial.SetFloat(ShaderPropertyIDs.WaterLevel, shallowWaterLevel);
					waterMaterial.SetFloat(ShaderPropertyIDs.DeepWaterLevel, deepWaterLevel);
					waterMaterial.SetFloat(ShaderPropertyIDs.VisibilityDepth, -VisibilityDepth);
				}
			}

			foreach (var material in AnotherMaterialsWithWaterLevel) {
				if (material) {
					material.SetFloat(ShaderPropertyIDs.WaterLevel, shallowWaterLevel);
					material.SetFloat(ShaderPropertyIDs.DeepWaterLevel, deepWaterLevel);
					// Sits just below the deep level, for example a deep level of -2 gives -2.01.
					material.SetFloat(ShaderPropertyIDs.MinimumGridLevel, deepWaterLevel - 0.01f);
				}
			}
		}
		
		public void SetGridSize(int unitsPerTile, int terrainSize) {
			foreach (var waterMaterial in WaterMaterials) {
				if (waterMaterial) {
					// Only materials with the shoreline property are rescaled, but every non-null
					// water material still receives the new sizes below.
					if (waterMaterial.HasProperty(ShaderPropertyIDs.ShorelineMapTilingOffset)) {
						int materialUnitsPerTile = waterMaterial.GetInt(ShaderPropertyIDs.UnitsPerTile);
						if (materialUnitsPerTile != 0 && materialUnitsPerTile != unitsPerTile) {
							// Rescales shoreline tiling to the new tile size: going from 4 to 8
							// units per tile doubles the tiling and offset. A material storing 0
							// units per tile keeps its tiling unscaled.
							float modifyTillingBy = (float)unitsPerTile / (float)materialUnitsPerTile;
					
							var tillingOffset = waterMaterial.GetVector(ShaderPropertyIDs.ShorelineMapTilingOffset);
							tillingOffset *= modifyTillingBy;
							waterMaterial.SetVector(ShaderPropertyIDs.ShorelineMapTilingOffset, tillingOffset);
						}
					}
				
					// Written after rescaling, so the next call compares against this value.
					// Repeating the same tile size does not scale the tiling again.
					waterMaterial.SetInt(ShaderPropertyIDs.UnitsPerTile, unitsPerTile);
					waterMaterial.SetInt(ShaderPropertyIDs.TerrainSize, terrainSize);
				}
			}
		}

		/// <summary>
		/// Does nothing.
		/// </summary>
		public void Initialize() {}
	}
}
