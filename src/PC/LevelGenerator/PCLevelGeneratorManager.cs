/*
 * Serializes and restores generated map square layouts, and seeds Unity's global random generator
 * for the generation steps. It also owns the map square and map ruleset asset sets and refreshes
 * them from their worksheets. Save data is read back by matching each entry's MapSquareID to an
 * asset in the map square set. Seeds are built by adding offsets, so CurrentBaseSeed, the section
 * index and the per-purpose offsets must all match for a generation run to repeat.
 */
using PC.TerrainGrid;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;

namespace PC.LevelGenerator
{
    [CreateAssetMenu(fileName = "PCLevelGeneratorManager", menuName = "PC/Level Generator/PCLevelGeneratorManager")]
    public class PCLevelGeneratorManager : PCManagerWithState<PCLevelGeneratorManagerState>, IModableManager
    {
        /// <summary>
        /// Cleared at play start by ResetStaticFieldsOnGameStart.
        /// </summary>
        private static PCMapSquareAssetSet _staticMapSquareAssetSet;
        private static PCMapRulesetAssetSet _staticMapRulesetAssetSet;

        /// <summary>
        /// Keyed by map square type name.
        /// </summary>
        public Dictionary<string, Color> MapSquareTypeToColor = new();
        /// <summary>
        /// Seed offsets added for every map type when the matching flag of SetRandomInitStateBySeed
        /// is set.
        /// </summary>
        public MapTypeSeedData BaseSeedsData = new();
        /// <summary>
        /// Extra offsets per map type name, keyed by the names in Defaults.MapSquaresTypes. A type
        /// with no entry adds only the BaseSeedsData offsets.
        /// </summary>
        public SerializableDictionary<string, MapTypeSeedData> MapTypeToSeedsData = new();

        [SerializeField] private PCDefaults Defaults;
        public const string MapSquaresSceneName = "MapSquares";
        public const string LevelGeneratorSceneName = "LevelGenerator";

        [SerializeField]
        private PCMapSquareAssetSet MapSquareAssetSet;
        [SerializeField]
        private PCMapRulesetAssetSet MapRulesetAssetSet;

        public Terrain DefaultMapSquareTerrain;
        public PCLevelGeneratorLoader LevelGeneratorLoader;
        public static bool AllowDuplicates;

        public PCMapRulesetAsset DefaultMapRulesetAsset;
        public PCMapRulesetAsset CurrentMapRulesetAsset;

        /// <summary>
        /// Start value for every seed built in SetRandomInitStateBySeed. Changing it changes all
        /// later generation.
        /// </summary>
        public int CurrentBaseSeed;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so static references from an
        /// earlier play session in the same domain are cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(runtimeInitializeLoadType: RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            _staticMapSquareAssetSet = null;
            _staticMapRulesetAssetSet = null;
        }

        #region Getters
        public PCMapSquareAssetSet MapSquareSet => MapSquareAssetSet;
        /// <summary>
        /// Filters on the asset's ActiveInGameByRevision flag. A new array is built on each call.
        /// </summary>
        public PCMapSquareAsset[] GetActiveInGameByRevisionMapSquareAssets() =>
            MapSquareAssetSet.GetAssets().Where(asset => asset.ActiveInGameByRevision).ToArray();

        public PCMapSquareAsset[] GetActiveInGameAtAllMapSquareAssets() =>
            MapSquareAssetSet.GetAssets().Where(asset => asset.ActiveInGameAtAll).ToArray();
        public PCMapRulesetAssetSet MapRulesetSet => MapRulesetAssetSet;

        #endregion

        /// <summary>
        /// The two sets this manager owns, in map square then ruleset order.
        /// </summary>
        public override List<VMAbstractAssetSet> GetAssetSets() => new List<VMAbstractAssetSet> { MapSquareSet, MapRulesetSet };

        public void Initialize()
        {
        }

        /// <summary>
        /// The mapSquaresString is JSON for a list of SectionData, with Vector2Int values read by
        /// VMSerializationVector2IntConverter. Entries with an empty ID, or an ID that matches no
        /// asset, stay in the returned list with MapSquareAsset left unset. Only the unmatched IDs
        /// are logged.
        /// </summary>
        public List<PCLevelGeneratorLoader.SectionData> GetMapSquaresFromSaveData(string mapSquaresString)
        {
            var mapSquaresData = JsonConvert.DeserializeObject<List<PCLevelGeneratorLoader.SectionData>>(mapSquaresString, new VMSerializationVector2IntConverter());

            foreach (var mapSquareData in mapSquaresData)
            {
                if (mapSquareData.MapSquareID.IsNullOrEmpty())
                    continue;

                // A linear search by Data.ID for each entry. The first asset with an equal ID
                // wins.
                var mapSquareAsset = MapSquareSet.GetAssets().Find(r => r.Data.ID.Equals(mapSquareData.MapSquareID));
                if (!mapSquareAsset)
                {
                    Debug.LogError("GetMapSquaresFromSaveData: cannot find MapSquare [" + mapSquareData.MapSquareID + "].");
                    continue;
                }

                mapSquareData.MapSquareAsset = mapSquareAsset;
            }

            return mapSquaresData;
        }
        /// <summary>
        /// The serializer settings come from the save command, so its converters and options decide
        /// the JSON shape.
        /// </summary>
        public string GenerateMapSquaresSaveData(VMGameSaveCommand saveCommand)
        {
            var settings = saveCommand.CreateSettings();
            return JsonConvert.SerializeObject(LevelGeneratorLoader.TerrainSections, settings);
        }

        public void IncreaseBaseSeed()
        {
            CurrentBaseSeed++;
        }

        /// <summary>
        /// Seed = CurrentBaseSeed + sectionIndex + each offset whose flag is set, where every flag
        /// adds the BaseSeedsData offset plus the map type's offset if it has one. For example, a
        /// base of 100, section 3 and mapSquareChoiceSeed with a base offset of 10 and a type
        /// offset of 5 give 118. A mapTypeIndex below zero skips the type lookup. A mapTypeIndex at
        /// or above zero must be a valid index into Defaults.MapSquaresTypes.
        /// </summary>
        public void SetRandomInitStateBySeed(int sectionIndex, int mapTypeIndex = -1, bool mapSquareChoiceSeed = false, bool firstPlaceForSectionSeed = false, bool populateDirectionSectionSeed = false)
        {
            var seed = CurrentBaseSeed;
            seed += sectionIndex;
            MapTypeSeedData mapTypeSeedData = null;
            var shouldAddSeedByMapType = false;
            if (mapTypeIndex >= 0)
            {
                var typeName = Defaults.MapSquaresTypes[mapTypeIndex];
                shouldAddSeedByMapType = MapTypeToSeedsData.TryGetValue(typeName, out mapTypeSeedData);
            }

            if (mapSquareChoiceSeed)
            {
                seed += BaseSeedsData.MapSquareChoiceSeed;
                if (shouldAddSeedByMapType)
                    seed += mapTypeSeedData.MapSquareChoiceSeed;
            }

            if (firstPlaceForSectionSeed)
            {
                seed += BaseSeedsData.FirstPlaceForSectionSeed;
                if (shouldAddSeedByMapType)
                    seed += mapTypeSeedData.FirstPlaceForSectionSeed;
            }

            if (populateDirectionSectionSeed)
            {
                seed += BaseSeedsData.PopulateDirectionSectionSeed;
                if (shouldAddSeedByMapType)
                    seed += mapTypeSeedData.PopulateDirectionSectionSeed;
            }

            // Resets Unity's shared random state, so every later Random call depends on this seed
            // until it is seeded again.
            Random.InitState(seed);
        }

        public void CheckAllMapSquares()
        {
        }
        /// <summary>
        /// Reloads the map square set from its own worksheet through the default refresh tuple.
        /// </summary>
        public void RefreshMapSquares()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(new[] {
                MapSquareAssetSet.Data.WorksheetName
            }));
        }

        public void RefreshMapRuleset()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(new[] {
                MapRulesetAssetSet.Data.WorksheetName
            }));
        }

        /// <summary>
        /// Each set is refreshed only if it is assigned and ShouldRefreshAssetSet finds its
        /// worksheet name in the list. That call also reports whether the refresh is additive. The
        /// two sets are checked apart, so one can refresh while the other is skipped.
        /// </summary>
        public void RefreshAssetSet(List<System.Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (MapSquareAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, MapSquareAssetSet.Data.WorksheetName, out var isAdditiveToMapSquare)
                && MapSquareAssetSet.RefreshDataSetWithAssets(null, null, isAdditiveToMapSquare))
            {
                Debug.Log("Refresh successful!!!");
            }

            if (MapRulesetAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, MapRulesetAssetSet.Data.WorksheetName, out var isAdditiveToRuleset)
                && MapRulesetAssetSet.RefreshDataSetWithAssets(null, null, isAdditiveToRuleset))
            {
                Debug.Log("Refresh successful!!!");
            }
        }

        [System.Serializable, JsonIgnoreSerialization]
        public class MapTypeSeedData
        {
            public int MapSquareChoiceSeed;
            public int FirstPlaceForSectionSeed;
            public int PopulateDirectionSectionSeed;
        }
    }
}
