/*
 * Spawns birds once, on the first structure-blocks-found event: it gathers a sitting place from
 * each block, reorders them, puts a bird with random yaw on a share of them, initializes each with
 * the terrain tile under it, and applies the saved birds video option. VideoSettingBirdsChanged
 * later toggles all spawned birds together.
 */
using System.Collections.Generic;
using System.Linq;
using PC.CoreEvents.Listeners;
using PC.TerrainGrid;
using UnityEngine;

namespace PC.WorldView.Birds
{
    public class PCBirdSpawner : MonoBehaviour
    {
        [SerializeField]
        private bool ShouldSpawnBirds;
        [SerializeField]
        private PCBird BirdPrefab;
        /// <summary>
        /// Fraction of found places that get a bird, truncated to a count; it must stay within 0 to
        /// 1 because that count indexes the place list. Example: 7 places at 0.3 gives 2.1, so 2
        /// birds.
        /// </summary>
        [SerializeField]
        private float PercentageOfSittingPlacesWithBirds;
        [SerializeField]
        private PCCoreEventStructureBlockComponentHashSetParameter EventStructureBlockComponentsFound;
        [Header("Scene properties")]
        [SerializeField]
        private PCTerrainGridController TerrainGridController;

        private List<PCBird> SpawnedBirds = new List<PCBird>();

        #region MonoBehavior
        void Awake()
        {
            EventStructureBlockComponentsFound.Event += SpawnBirds;
        }

        void OnDestroy()
        {
            EventStructureBlockComponentsFound.Event -= SpawnBirds;

            SpawnedBirds.Clear();
            SpawnedBirds = null;
            TerrainGridController = null;
        }
        #endregion

        private void SpawnBirds(HashSet<StructureBlockComponent> allStructureBlockComponents)
        {
            // Unsubscribes before the ShouldSpawnBirds check, so later events never spawn, even
            // when spawning is switched off.
            EventStructureBlockComponentsFound.Event -= SpawnBirds;

            if (!ShouldSpawnBirds)
            {
                return;
            }

            // Takes at most one place per block, the first found in its children; blocks without
            // one are dropped.
            List<PCBirdSittingPlace> allSittingPlaces = allStructureBlockComponents.Select(block => block.GetComponentInChildren<PCBirdSittingPlace>()).Where(sittingPlace => sittingPlace != null).ToList();

            allSittingPlaces.Shuffle();

            int birdsToSpawnCount = (int)(allSittingPlaces.Count * PercentageOfSittingPlacesWithBirds);

            for (int i = 0; i < birdsToSpawnCount; ++i)
            {
                PCBirdSittingPlace place = allSittingPlaces[i];

                Quaternion randomRollation = Quaternion.Euler(0, Random.Range(0f, 360f), 0);

                PCBird bird = Instantiate(BirdPrefab, place.transform.position, randomRollation, this.transform);
                // Names read like Bird_1/2 for the first of two birds.
                bird.name = string.Format("Bird_{0}/{1}", i + 1, birdsToSpawnCount);
                PCTerrainGridTile tile = TerrainGridController.GetTileAtPos(place.transform.position);
                bird.Initialize(tile);

                SpawnedBirds.Add(bird);
            }

            // New birds start in the state the saved birds video option asks for.
            VideoSettingBirdsChanged(IXRANEX.VMUserPrefsManager.GetValue(IXRANEX.PCUserPrefsKeys.VideoGroupBirds));
        }

        public void VideoSettingBirdsChanged(bool shouldBirdsBeActive)
        {
            for (int i = 0; i < SpawnedBirds.Count; i++)
            {
                SpawnedBirds[i].gameObject.SetActive(shouldBirdsBeActive);
            }
        }
    }
}
