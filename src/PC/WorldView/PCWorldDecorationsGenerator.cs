/*
 * Edit-mode helper for world decoration generation: its container properties find a named child or
 * create it on first access, and cache it. Bake collects either the main grid terrain or every
 * scene terrain, sorted with the highest z first. It resets progress and runs a single pass
 * through PerformBake, which calls BakeForTerrain for each terrain, or once with null when there
 * are none. BakeForTerrain derives size, heightmap resolution and world offset, computes
 * MaxProgress and temporarily sets the heightmap pixel error to 1.
 */
using System;
using System.Collections.Generic;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;

namespace PC.WorldView
{
    /// <summary>
    /// Runs in the editor as well as in play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class PCWorldDecorationsGenerator : SerializedMonoBehaviour
    {
        public PCWorldDecorationsGeneratorSettings GeneratorSettings;
        
        public BoxCollider AnalyzeArea;
        
        /// <summary>
        /// The data of each to be analyzed section, containing dictionary of spawned decorations' game objects.
        /// </summary>
        [Serializable]
        public class AnalyzeSectionData
        {
            /// <summary>
            /// Maps each decoration type to the game objects spawned for it in one section.
            /// </summary>
            public Dictionary<EDecorationType, List<GameObject>> SpawnedDecorations =
                new Dictionary<EDecorationType, List<GameObject>>();
        }

        private PCWorldDecorationsContainer _DecorationsContainer;
        public PCWorldDecorationsContainer DecorationsContainer
        {
            get
            {
                // Returns the cached container, or else looks for a child named
                // DecorationsContainer, using its component or adding one. If no child exists, a
                // new one is created under this transform; decorationsContainerGameObject is still
                // null at that point, so the else-if branch runs whenever the lookup fails.
                Transform decorationsContainerTransform = null;
                if (_DecorationsContainer.SafeIsUnityNull())
                {
                    GameObject decorationsContainerGameObject = null;

                    decorationsContainerTransform = transform.Find("DecorationsContainer");
                    if (!decorationsContainerTransform.SafeIsUnityNull())
                    {
                        decorationsContainerGameObject = decorationsContainerTransform.gameObject;
                        _DecorationsContainer = decorationsContainerGameObject.GetComponent<PCWorldDecorationsContainer>();

                        if (_DecorationsContainer.SafeIsUnityNull())
                        {
                            _DecorationsContainer = decorationsContainerGameObject.AddComponent<PCWorldDecorationsContainer>();
                        }
                    }
                    else if (decorationsContainerGameObject.SafeIsUnityNull())
                    {
                        decorationsContainerGameObject = new GameObject("DecorationsContainer", typeof(PCWorldDecorationsContainer));
                        decorationsContainerGameObject.transform.SetParent(transform, false);
                        _DecorationsContainer = decorationsContainerGameObject.GetComponent<PCWorldDecorationsContainer>();
                    }
                }

                return _DecorationsContainer;
            }
        }

        private Transform _DecorationsAreasContainer;
        public Transform DecorationsAreasContainer
        {
            get
            {
                // Same find-or-create caching for the areas container; SetParent with false gives
                // the new child a local pose of zero.
                if (_DecorationsAreasContainer.SafeIsUnityNull())
                {
                    _DecorationsAreasContainer = transform.Find("DecorationsAreasContainer");                
                }
                if (_DecorationsAreasContainer.SafeIsUnityNull())
                {
                    _DecorationsAreasContainer = new GameObject("DecorationsAreasContainer").transform;
                    _DecorationsAreasContainer.SetParent(transform, false);
                }

                return _DecorationsAreasContainer;
            }
        }

        #region RUNTIME VARIABLES

        /// <summary>
        /// All of the decorations areas, which at once contain in themselves their seeds decorations.
        /// </summary>
        public List<PCWorldDecorationsArea> DecorationsAreas = new List<PCWorldDecorationsArea>();
        
        /// <summary>
        /// The size (in meters - on XZ plane) of one decorations section - for which the decorations are set.
        /// Size on Y is unlimited here.
        /// </summary>
        public int MeterPerSection = 5;
        #endregion

        #region ANALYZE PHASE VARIABLES

        #region GENERATION PROGRESS LOG       

        private void CleanupDecorationsAreasList()
        {
            // Walks backward so RemoveAt does not shift entries not yet checked; == null also
            // matches destroyed Unity objects.
            for (var i = DecorationsAreas.Count - 1; i >= 0; i--)
            {
                if (DecorationsAreas[i] == null)
                {
                    DecorationsAreas.RemoveAt(i);
                }
            }

            MakeDirty();
        }

        private int GetLastAreaIndex()
        {
            // Returns the index of the last non-null area, or -1 for an empty list or a list of
            // only destroyed areas.
            for (var i = DecorationsAreas.Count - 1; i >= 0; i--)
            {
                var potentiallyLastArea = DecorationsAreas[i];
                if (potentiallyLastArea)
                {
                    return potentiallyLastArea.GetIndex();
                }
            }

            return -1;
        }

        #endregion
        
        /// <summary>
        /// UnityEditor action "SetDirty" can't be called during play mode.
        /// </summary>
        private void MakeDirty()
        {
        }

        #endregion

        #region BAKE HEIGHTMAP PHASE VARIABLES

        private float Progress;
        private float MaxProgress;

        private float LastUpdateProgressTime;

        #region STATIC VARIABLES

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
        }

        #endregion

        #endregion

        private float GetCurrentTime()
        {
            // Returns only the millisecond component, 0 to 999, of the clock, not a running time.
            return System.DateTime.Now.Millisecond;
        }
        public Vector2Int GetPosIndexFromRealPos(Vector3 position)
        {
            // Casting to int truncates toward zero: with 5 meters per section, x = 12.7 gives 2,
            // and both -3 and 3 give 0.
            return new Vector2Int((int) (position.x / MeterPerSection), (int) (position.z / MeterPerSection));
        }
        /// <summary>
        /// Setup terrains and call for PerformBake() function.
        /// </summary>
        /// <param name="onlyMain"></param>
        private void Bake(bool onlyMain = false)
        {
            var terrain = new List<Terrain>();

            if (onlyMain)
            {
                PCTerrainGridController gridController = FindObjectOfType<PCTerrainGridController>();
                // Only the main grid section's terrain is used; if there is no controller or main
                // section, the list stays empty.
                if (gridController && gridController.GetMainTerrainSection)
                {
                    terrain.Add(gridController.GetMainTerrainSection.ThisTerrain);
                }
            }
            else
            {
                terrain.AddRange(FindObjectsOfType<Terrain>());

                //Sort to start baking at the bottom right corner, so that it takes biome from the terrain that might have already been ruined by its neighbors
                terrain.Sort((a, b) =>
                    (b.transform.position.z + b.transform.position.x * 0.00001f).CompareTo(
                        a.transform.position.z + a.transform.position.x * 0.00001f));
            }

            Progress = 0;
            LastUpdateProgressTime = GetCurrentTime();
            
            // Runs exactly one pass, index 0 of 1, which is both the final and the single pass.
            for (var i = 0; i < 1; i++)
            {
                PerformBake(terrain, i, 1);
            }
        }
        /// <summary>
        /// Perform the baking of set terrain heightmap in threads.
        /// </summary>
        /// <param name="terrains"></param>
        private void PerformBake(List<Terrain> terrains, int passIndex = 0, int passCount = 1)
        {
            bool isFinalPass = passIndex >= passCount - 1;
            bool isSinglePass = passCount <= 1;
            
            if (terrains.Count > 0)
            {
                // The main terrain is the one at the world origin; it is null if none is there.
                var mainTerrain = terrains.Find(t => t.transform.position.IsZero());

                foreach (var terrain in terrains)
                {
                    BakeForTerrain(mainTerrain, terrain, passIndex, passCount, terrains.Count, isFinalPass, isSinglePass);
                }
            }
            else
            {
                // With no terrains, one bake still runs on the settings' size and height defaults.
                BakeForTerrain(null, null, passIndex, passCount, terrains.Count, isFinalPass, isSinglePass);
            }
        }

        private void BakeForTerrain(Terrain mainTerrain, Terrain terrain, int passIndex = 0, int passCount = 1, int terrainsCount = 1, bool isFinalPass = true, bool isSinglePass = true)
        {
            // Defaults come from the grid manager's settings and are replaced by the terrain's
            // data when a terrain is given.
            Vector3 terrainSize = new Vector3(GeneratorSettings.TerrainGridManager.TerrainSize, GeneratorSettings.TerrainGridManager.MaxTerrainHeight, GeneratorSettings.TerrainGridManager.TerrainSize);
            int heightmapResolution = 1024;
            float originalHeightMapPixelError = 1f;

            // The offset is the terrain's centre on XZ: a 500-unit terrain at (100, 0, 200) gives
            // (350, 450).
            Vector2 worldOffset = new Vector2(terrainSize.x / 2f, terrainSize.z / 2f);

            bool forceModifyPixelError = false;

            if (terrain)
            {
                originalHeightMapPixelError = terrain.heightmapPixelError;
                terrain.heightmapPixelError = 1;

                var data = terrain.terrainData;
                terrainSize = data.size;
                heightmapResolution = data.heightmapResolution;
                worldOffset.x = terrain.transform.position.x + terrainSize.x / 2f;
                worldOffset.y = terrain.transform.position.z + terrainSize.z / 2f;
            }
            
            PCTerrainGridSectionController terrainGridTerrainController = null;
            if (terrain)
            {
                terrainGridTerrainController = terrain.GetComponent<PCTerrainGridSectionController>();
            }
            
            // Counts rows over every pass plus one extra sweep per terrain: a resolution of 1025
            // with 4 terrains and 1 pass gives 4100 + 4100 = 8200.
            MaxProgress = (heightmapResolution * terrainsCount * passCount) + (heightmapResolution * terrainsCount);

            if (terrainGridTerrainController || forceModifyPixelError)
            {
                // The original pixel error is put back only for terrains with a grid section
                // controller, since forceModifyPixelError is false here.
                terrain.heightmapPixelError = originalHeightMapPixelError;
            }
        }
    }
}
