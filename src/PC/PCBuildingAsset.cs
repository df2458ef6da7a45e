/*
 * Holds a building's icon, main and alternative prefabs, and presentation flags beside its data
 * tuple. The icon and prefab getters first ask PCModsManager for an override keyed by Data.ID,
 * then fall back to the assigned assets. Prefab lookups use a non-serialized list of the
 * alternatives plus the main prefab, which is rebuilt on demand.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Mods;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCBuilding", menuName = "PC/BuildingAsset")]
    public class PCBuildingAsset : VMAsset<PCDataBuildingsTuple>
    {
        [SerializeField] public int RotationIndexForPhotographer { get; set; } = 0;
        [SerializeField] public Sprite Icon { private get; set; }

        /// <summary>
        /// A mod sprite for Data.ID wins over the assigned Icon.
        /// </summary>
        public Sprite GetIcon
        {
            get
            {
                if (PCModsManager.TryGetSprite(Data.ID, out var sprite))
                {
                    return sprite;
                }

                return Icon;
            }
        }

        [SerializeField] public GameObject Prefab { private get; set; }
        [SerializeField] public Color PrimitiveColor { get; set; }


        [SerializeField] public bool PrefabUseLegacyWorldScale { get; set; } = true;

        private string PrimitiveBuildingPlaceholderPath = "Assets/WorldView/PlaceholderObjects/Buildings/BuildingPrimitive0_L0.prefab";
        private string DefaultPrefferedTileContentDefinitionPath = "Assets/WorldView/Definitions/TerrainGrid/Content/FunctionalStructureTileContentDefinitions/my_structure.asset";
        private string DefaultPrefferedTileDefinitionPath = "Assets/WorldView/Definitions/TerrainGrid/Tiles/AvailableGroundTileDefinitions/sand_area.asset";
        [field: SerializeField] public bool NotifyAboutConstructionFinished { get; private set; } = true;
        [SerializeField] private List<GameObject> AlternativePrefabs;

        private const string BuildingsPrefabsPath = "Assets/Developers/Bralevel/_Production_Ready/Prefabs/BuildingsPrefabs";

        /// <summary>
        /// Null after the asset loads; built by the first GetAllAvailablePrefabs call.
        /// </summary>
        [System.NonSerialized]
        [HideInInspector]
        private List<GameObject> _AllAvailablePrefabs;




        /// <summary>
        /// Rebuilds when the list is null or empty, and returns the cached list itself, so callers
        /// that change it affect later lookups.
        /// </summary>
        public List<GameObject> GetAllAvailablePrefabs()
        {
            if (_AllAvailablePrefabs.IsNullOrEmpty())
            {
                InitializeAvailablePrefabs();
            }
            return _AllAvailablePrefabs;
        }


        /// <summary>
        /// Alternatives come first and the main prefab last; null or destroyed entries are dropped,
        /// e.g. [A, null] plus P gives [A, P].
        /// </summary>
        private void InitializeAvailablePrefabs()
        {
            _AllAvailablePrefabs = new List<GameObject>(AlternativePrefabs);
            _AllAvailablePrefabs.Add(Prefab);
            _AllAvailablePrefabs.RemoveAll(delegate (GameObject prefab){return !prefab;});
        }


        public GameObject GetOriginalPrefab()
        {
            if (PCModsManager.Instance && PCModsManager.Instance.TryGetGameObjectAsset(Data.ID, out var prefabFromAsset))
            {
                return prefabFromAsset;
            }

            return Prefab;
        }

        /// <summary>
        /// If the random pick is null, the list is rebuilt and the pick retried once. A second null
        /// logs an error, with a separate message when Prefab is missing, and falls back to Prefab.
        /// </summary>
        public GameObject GetRandomPrefab()
        {
            if (PCModsManager.Instance && PCModsManager.Instance.TryGetGameObjectAsset(Data.ID, out var prefabFromAsset))
            {
                return prefabFromAsset;
            }

            var prefab = GetAllAvailablePrefabs().GetRandomElement();
            if (prefab != null) return prefab;
            InitializeAvailablePrefabs();
            prefab = GetAllAvailablePrefabs().GetRandomElement();
            if (prefab == null)
            {
                if (Prefab == null)
                {
                    Debug.LogError($"Prefab of {name} PCBuildingAsset is null!");
                }
                else
                {
                    Debug.LogError($"GetRandomPrefab method in {name} PCBuildingAsset returned null even after second initialization of available prefab list!. This is not dangerous, but the cause of this bug is yet to be found and it requires further investigation. If you want to get rid of this message for now, <b>please restart Unity editor.</b>");
                }
                prefab = Prefab;
            }
            return prefab;
        }

        /// <summary>
        /// A mod override is returned whatever the name. Otherwise an exact name match is returned,
        /// and when none is found a warning is logged and Prefab is returned.
        /// </summary>
        public GameObject GetPrefabByName(string prefabName)
        {
            if (PCModsManager.Instance && PCModsManager.Instance.TryGetGameObjectAsset(Data.ID, out var prefabFromAsset))
            {
                return prefabFromAsset;
            }

            var prefab = GetAllAvailablePrefabs().Find(p => p.name == prefabName);
            if (prefab)
            {
                return prefab;
            }
            Debug.LogWarning($"Could not find prefab with name: {prefabName}");
            return Prefab;

        }
        /// <summary>
        /// Uses exact names and ignores mod overrides.
        /// </summary>
        public bool IsPrefabWithGivenNameAvailableForThisBuilding(string prefabName)
        {
            return GetAllAvailablePrefabs().Exists(prefab => prefab.name == prefabName);
        }
        /// <summary>
        /// Searches all prefabs assigned in this ScriptableObject, including the original and legacy ones.
        /// </summary>
        public bool IsPrefabAvailableForThisBuilding(GameObject prefab)
        {
            return GetAllAvailablePrefabs().Contains(prefab);
        }

        /// <summary>
        /// Requires a non-constructable building with no next levels, a required deposit and a
        /// square footprint: 2x2 qualifies, 2x3 does not.
        /// </summary>
        public bool CanRandomRotate()
        {
            return !Data.Constructable && Data.NextLevelBuildings.IsNullOrEmpty() &&
                   Data.DepositRequired && Data.BuildingSize.x == Data.BuildingSize.y;
        }

        public string BuildingCategoryLocDocParameter => Data.BuildingCategoryLocDocParameter;
    }
}
