/*
 * Provides a scene-wide singleton that forwards arch-test settings from a PCArchTestManager asset
 * and holds the archetype chosen for the next watchman spawn. Awake keeps the first instance and
 * destroys the GameObject of any later one. The static Instance is cleared at subsystem
 * registration, so it does not carry over between play sessions.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;

namespace PC
{
    public class PCArchTestController : SerializedMonoBehaviour
    {
        public PCArchTestManager ArchTestManager;
        public static PCArchTestController Instance;

        [HideInInspector]
        public IBuildableArchetype ChoosedWatchmanToSpawn;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticFieldsOnGameStart()
        {
            // Runs before scenes load, so a reference from an earlier play session cannot block
            // the new Awake check.
            Instance = null;
        }

        /// <summary>
        /// Each of these properties reads through ArchTestManager, so a null manager makes every
        /// access throw.
        /// </summary>
        public List<string> SceneNames { get => ArchTestManager.SceneNames; }
        public bool IgnoreWarehouseConnection { get => ArchTestManager.IgnoreWarehouseConnection; }
        public bool IgnoreRegionConnection { get => ArchTestManager.IgnoreRegionConnection; }
        public bool IgnoreMaterialsNeed { get => ArchTestManager.IgnoreMaterialsNeed; }
        public bool AllBuildingsAvailable { get => ArchTestManager.AllBuildingsAvailable; }
        public bool InstantBuilding { get => ArchTestManager.InstantBuilding; }
        public GameObject WatchmanPrefab { get => ArchTestManager.WatchmanPrefab; }

        void Awake()
        {
            // Remove duplicates of instance
            if (Instance != null && Instance != this)
            {
                // Destroys the duplicate's whole GameObject, not only this component, so its
                // Initialize never runs.
                DestroyImmediate(gameObject);
            }
            else
            {
                Initialize();
            }
        }

        public void Initialize()
        {
            // Unity's object-to-bool conversion treats a destroyed previous instance as empty, so
            // this component takes its place.
            if (!Instance) Instance = this;
        }

        public void ChooseWatchmanToSpawn(IBuildableArchetype watchmanPrefab)
        {
            if (watchmanPrefab != null)
            {
                ChoosedWatchmanToSpawn = watchmanPrefab;
            }
            else
            {
                ChoosedWatchmanToSpawn = null;
            }
        }
    }
}
