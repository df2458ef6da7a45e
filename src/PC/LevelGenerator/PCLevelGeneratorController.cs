/*
 * Forwards level-generation state (ruleset asset, base seed, loader) to an injected manager and
 * keeps a static singleton reference, set in Awake and on scene preinstall and cleared on destroy
 * or subsystem registration. Generating terrain sections delegates to the loader, copies the
 * resulting sections into a static list and records the ruleset and seed used. Clearing empties
 * that copy and resets those records.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using UnityEngine.Serialization;

namespace PC.LevelGenerator
{
    public class PCLevelGeneratorController : SerializedMonoBehaviour
    {
        public bool ShowGizmos = true;
        public bool DrawTypeColor = true;

        public static PCLevelGeneratorController Instance;
        /// <summary>
        /// Runs at subsystem registration so a stale Instance from an earlier play session cannot
        /// survive when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void
            ResetStaticFieldsOnGameStart()
        {
            Instance = null;
        }

        [Inject] [SerializeField] private PC.TerrainGrid.PCTerrainGridManager TerrainGridManager;
        [Inject] [SerializeField] private PCWaterManager WaterManager;

        [Inject] [SerializeField] private PCLevelGeneratorManager // Field injection
            LevelGeneratorManager;

        [Inject] [SerializeField] private PCDefaults Defaults;

        public static PCLevelGeneratorController RuntimeOrInEditorInstance => Instance;

        public PCMapRulesetAsset CurrentMapRulesetAsset
        {
            get => LevelGeneratorManager.CurrentMapRulesetAsset;
            set => LevelGeneratorManager.CurrentMapRulesetAsset = value;
        }

        public int CurrentBaseSeed
        {
            get => LevelGeneratorManager.CurrentBaseSeed;
            set => LevelGeneratorManager.CurrentBaseSeed = value;
        }

        private bool _ObjectsContainerDisabled;

        public bool ObjectsContainerDisabled => _ObjectsContainerDisabled;

        private PCMapSquaresController MapSquaresController;

        private PCLevelGeneratorLoader LevelGeneratorLoader => LevelGeneratorManager.LevelGeneratorLoader;

        private void Awake()
        {
            Instance = this;
            GeneratingTestRunning = false;
        }

        private void OnDestroy()
        {
            // Only clears when this object is still the registered one, so a newer controller that
            // already overwrote Instance is not nulled.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void SetDirty()
        {
        }

        public void OnScenePreinstall()
        {
            Instance = this;
            LevelGeneratorLoader.OnLevelGeneratorScenePreinstall(this);
        }

        /// <summary>
        /// Static, so the copy is shared by every controller and outlives any single instance.
        /// </summary>
        private static List<PCLevelGeneratorLoader.SectionData> TerrainSectionsCopy =
            new List<PCLevelGeneratorLoader.SectionData>();

        /// <summary>
        /// -1 together with a null ruleset marks that no generation has been recorded;
        /// ClearTerrainSections restores both.
        /// </summary>
        [SerializeField] int GeneratedInEditorFromBaseSeed = -1;
        [SerializeField] private PCMapRulesetAsset GeneratedInEditorFromMapRulesetAsset = null;

        private void ClearTerrainSections()
        {
            LevelGeneratorLoader.ClearTerrainSections(false);
            TerrainSectionsCopy.Clear();

            GeneratedInEditorFromMapRulesetAsset = null;
            GeneratedInEditorFromBaseSeed = -1;
        }

        public void TryClearScene()
        {
            // Children are gathered first because destroying them while enumerating the transform
            // would change the child list mid-iteration.
            List<GameObject> gameObjectsToDestroy = new List<GameObject>();

            foreach (Transform child in transform)
            {
                gameObjectsToDestroy.Add(child.gameObject);
            }

            foreach (GameObject gameObjectToDestroy in gameObjectsToDestroy)
            {
                DestroyImmediate(gameObjectToDestroy);
            }
        }

        [SerializeField] private bool GeneratingTestRunning = false;

        private void GenerateTerrainSections()
        {
            PerformGenerateTerrainSections(false);
        }

        private void PerformGenerateTerrainSections(bool disableLoadingScenes)
        {
            LevelGeneratorLoader.GenerateTerrainSections(this, disableLoadingScenes);
            // In play mode finalizing always runs; in the editor it is skipped only when
            // disableLoadingScenes is true, e.g. an editor call with true generates without
            // finalizing.
            if (Application.isPlaying || !disableLoadingScenes)
            {
                LevelGeneratorLoader.FinalizeGenerateTerrainSections(this);
            }

            // ToList makes a new list, so later changes to the loader's sections do not alter this
            // copy.
            TerrainSectionsCopy = LevelGeneratorLoader.TerrainSections.ToList();

            GeneratedInEditorFromMapRulesetAsset = CurrentMapRulesetAsset;

            GeneratedInEditorFromBaseSeed = CurrentBaseSeed;

            // Loaded map square scenes are unloaded only after the sections were copied and the
            // ruleset and seed recorded.
            PCLevelGeneratorLoader.UnloadLoadedMapSquareScenes();
        }
    }
}
