/*
 * Runtime instance of a scenario asset. It exposes the asset's data arrays, holds starting
 * resources parsed from "name*amount" strings, and chooses the starting tribes. Initialize must
 * run first so that LoadValues fills InitialResources, which MultiplyInitialResources can then
 * scale. InitStartingTribes builds the ordered tribe list and then fills the per-tribe population,
 * experience and status maps by list position. The lookup getters read those maps and return
 * defaults for unknown ids.
 */
using PC.Citizens;
using PC.Laws;
using PC.Quests;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Scenarios
{
    public class PCScenario : VMAssetInstance<PCScenarioAsset, PCDataScenariosTuple, PCScenario>
    {
        [field: SerializeField]
        public Dictionary<string, int> InitialResources { get; private set; } = new Dictionary<string, int>();

        [Inject]
        private PCCitizenManager CitizenManager;

        [Inject]
        private PCDefaults Defaults;

        public bool AvailableForShowProgression { get { return Asset.Data.AvailableForShowProgression; } }
        public string[] AvailableQuests { get { return Asset.Data.AvailableQuests; } }

        public string[] AddFlagsFromQuests => Asset.Data.AddFlagsFromQuests;

        public string[] AvailableEvents { get { return Asset.Data.AvailableEvents; } }
        public string[] StartingLaws { get { return Asset.Data.StartingLaws; } }
        public string[] StartingTechNodes { get { return Asset.Data.StartingTechNodes; } }
        public string[] AvailableComments { get { return Asset.Data.AvailableComments; } }


        /// <summary>
        /// GetStartingTribesIds returns a copy via ToList. Callers therefore cannot reorder this
        /// list, and its order is what SetStartingDataByTribeId uses to index the per-tribe arrays.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] private List<string> _StartingTribes = new List<string>();
        public List<string> GetStartingTribesIds()
        {
            return _StartingTribes.ToList();
        }

        public PCDataScenariosTuple.StartingLeadersTuple[] StartingLeaders { get { return Asset.Data.StartingLeaders; } }
        [Newtonsoft.Json.JsonIgnore] private Dictionary<string, int> PopulationByTribeId = new Dictionary<string, int>();
        [Newtonsoft.Json.JsonIgnore] private Dictionary<string, int> ExperienceByTribeId = new Dictionary<string, int>();
        public int[] ExperienceForTribes { get { return Asset.Data.ExperienceForTribes; } }
        [Newtonsoft.Json.JsonIgnore] private Dictionary<string, List<Tuple<string, float>>> StatusesByTribeId = new Dictionary<string, List<Tuple<string, float>>>();

        public string[] CityFlags => Asset.Data.CityFlags;

        public int[] PresetDifficultyLevel => Asset.Data.ForTestsPresetDifficultyLevel;

        public override void Initialize(PCScenarioAsset asset)
		{
			base.Initialize(asset);
			LoadValues();
		}

        /// <summary>
        /// Each entry is split on '*': the first part is the resource name and the second must
        /// parse as an int, so "wood*50" gives wood = 50. A missing second part, a non-integer
        /// amount, or a repeated name throws.
        /// </summary>
        private void LoadValues()
		{
			foreach (var initialResource in Asset.Data.InitialResources)
			{
				var resourceWithValue = initialResource.Split('*');
				InitialResources.Add(resourceWithValue[0], int.Parse(resourceWithValue[1]));
			}
		}

        /// <summary>
        /// Keys are copied to a list first so that values can be reassigned while iterating.
        /// Convert.ToInt32 rounds to nearest with ties to even, so 1.5 × 15 = 22.5 becomes 22,
        /// while 1.5 × 25 = 37.5 becomes 38.
        /// </summary>
        public void MultiplyInitialResources(float multiplicator)
        {
            List<string> resources = InitialResources.Keys.ToList();
            foreach (string resource in resources)
                InitialResources[resource] = Convert.ToInt32(multiplicator * InitialResources[resource]);
        }

		/// <summary>
		/// The first starting tribe comes from the preset ids if any, else
		/// CitizenManager.SelectedStartingTribe, else the first tribe from GetTribes. That first
		/// entry is the main tribe that GetTribesByLevelDifficulty compares against. Candidates are
		/// then appended until the list holds 1 + OtherTribesCount tribes, or the candidates run
		/// out.
		/// </summary>
		public void InitStartingTribes(PCCitizenTribeAsset selectedStartingTribe, DifficultyLevel difficultyLevel)
		{
			_StartingTribes.Clear();

            #region ForTests
            foreach (var tribeId in Asset.Data.ForTestsPresetStartingTribes)
                _StartingTribes.Add(tribeId);

            if (_StartingTribes.Count == 0 && CitizenManager.SelectedStartingTribe)
                _StartingTribes.Add(CitizenManager.SelectedStartingTribe.Data.ID);

            #endregion

            if (_StartingTribes.Count == 0)
            {
                var firstTribe = CitizenManager.GetTribes().First();
                _StartingTribes.Add(firstTribe.GetAssetId());
            }

            // For example, OtherTribesCount 2 with one tribe already present gives 2 to add. If
            // the presets already fill or exceed the target, the value is zero or negative and the
            // loop adds nothing.
            int tribesToAdd = 1 + Asset.Data.OtherTribesCount - _StartingTribes.Count();
            var tribesByDifficulty = GetTribesByLevelDifficulty(difficultyLevel.DifficultyLevelForCategory(DifficultyLevel.CategoryType.SocialMoods));
            var scenarioSettings = HasScenarioOtherTribeSettings;
            for (var i = 0; i < tribesByDifficulty.Count(); i++)
            {
                if (tribesToAdd <= 0)
                    break;

                if (!_StartingTribes.Contains(tribesByDifficulty[i].Asset.Data.ID))
                {
                    if (scenarioSettings)
                    {
                        // With preset other-tribe settings, a candidate is accepted only if at
                        // least one other starting tribe has a relation to it, and the lowest such
                        // relation value is at least
                        // ForTestsPresetMinIdeologyDifferenceForOtherTribes. The start value
                        // int.MaxValue ensures the first relation found always becomes the
                        // minimum.
                        float minMatchingIdeology = int.MaxValue;
                        bool isMatching = false;
                        foreach (string tribeId in _StartingTribes)
                        {
                            if (CitizenManager.TryGetTribeById(tribeId, out PCCitizenTribe tribe) && tribe != tribesByDifficulty[i])
                            {
                                minMatchingIdeology = Math.Min(minMatchingIdeology, tribe.GetRelations()[tribesByDifficulty[i]].GetValue());
                                isMatching = true;
                            }
                        }
                        if (!isMatching || !(minMatchingIdeology >= Asset.Data.ForTestsPresetMinIdeologyDifferenceForOtherTribes))
                            continue;
                    }

                    _StartingTribes.Add(tribesByDifficulty[i].Asset.Data.ID);
                    tribesToAdd--;
                }
            }

            SetStartingDataByTribeId();
        }

        /// <summary>
        /// True only when the preset list of other tribes exists and has at least one id.
        /// </summary>
        bool HasScenarioOtherTribeSettings { get { return Asset.Data.ForTestsPresetAvailableStartingOtherTribes != null && Asset.Data.ForTestsPresetAvailableStartingOtherTribes.Length != 0; } }

        /// <summary>
        /// Returns null rather than an empty list when no preset is configured, which tells
        /// GetTribesByLevelDifficulty to use the difficulty ordering instead. The shuffled list may
        /// include tribes already chosen; InitStartingTribes skips those.
        /// </summary>
        List<PCCitizenTribe> GetTribesByScenarioSettings()
        {
            if (HasScenarioOtherTribeSettings)
            {
                var retList = new List<PCCitizenTribe>();
                foreach (var tribeId in Asset.Data.ForTestsPresetAvailableStartingOtherTribes)
                {
                    foreach (var tribe in CitizenManager.GetTribesByAssetIds(tribeId))
                        retList.Add(tribe);
                }

                retList.Shuffle();
                return retList;
            }
            return null;
        }

        /// <summary>
        /// Keeps tribes that are not already starting and have Tier above 0, ordered by the
        /// distance between difficulty - 1 and their tier. For example, difficulty 3 puts tier 2
        /// first, then tiers 1 and 3. Ties are broken by ideology difference to the main tribe:
        /// ascending at difficulty 0, descending otherwise. Tribes with no relation to the main
        /// tribe sort last in both cases.
        /// </summary>
        List<PCCitizenTribe> GetTribesByLevelDifficulty(int difficulty)
        {
            var retTribeByScenarioSettings = GetTribesByScenarioSettings();
            if (retTribeByScenarioSettings != null)
                return retTribeByScenarioSettings;

            // The first starting tribe is the reference for ideology differences. If no tribe
            // matches its id, an empty list is returned and no other tribes get added.
            var mainTribes = CitizenManager.GetTribesByAssetIds(_StartingTribes.First());
            if (mainTribes.Count() == 0)
                return new List<PCCitizenTribe>();

            var mainTribe = mainTribes.First();
            var retList = CitizenManager.GetTribes().Where((t) => { return !_StartingTribes.Contains(t.Asset.Data.ID) && t.Asset.Data.Tier > 0; })
                                                        .OrderBy((t) =>
                                                        {
                                                            return Mathf.Abs(difficulty - 1 - t.Asset.Data.Tier);
                                                        });

            if (difficulty == 0)
            {
                retList = retList.ThenBy((t) =>
                {
                    if (t.GetRelations().TryGetValue(mainTribe, out var relation))
                    {
                        return relation.GetIdeologyDifference();
                    }
                    return int.MaxValue;
                });
            }
            else
            {
                retList = retList.ThenByDescending((t) =>
                {
                    if (t.GetRelations().TryGetValue(mainTribe, out var relation))
                    {
                        return relation.GetIdeologyDifference();
                    }
                    return int.MinValue;
                });
            }
            
            return retList.ToList();
        }

        /// <summary>
        /// Data is matched to tribes by position: the tribe at index i takes the i-th entry of
        /// PopulationsForTribes, ExperienceForTribes and StatusesForTribes. Past an array's end it
        /// gets 0 or no statuses. Status strings are ';'-separated "name*value" pairs, so
        /// "a*1.5;b*2" gives (a, 1.5) and (b, 2). Pairs without '*' are dropped silently, and
        /// unparsable values are logged and skipped.
        /// </summary>
        private void SetStartingDataByTribeId()
        {
            #region Population

            PopulationByTribeId.Clear();
            ExperienceByTribeId.Clear();
            StatusesByTribeId.Clear();

            for (int i = 0; i < _StartingTribes.Count(); i++)
            {
                PopulationByTribeId[_StartingTribes[i]] = i < Asset.Data.PopulationsForTribes.Length ? Asset.Data.PopulationsForTribes[i] : default;
                ExperienceByTribeId[_StartingTribes[i]] = i < Asset.Data.ExperienceForTribes.Length ? Asset.Data.ExperienceForTribes[i] : default;

                var statuses = i < Asset.Data.StatusesForTribes.Length ? Asset.Data.StatusesForTribes[i].Split(';').ToList() : new List<string>();
                var filledStatuses = new List<Tuple<string, float>>();

                for (int sId = 0; sId < statuses.Count; sId++)
                {
                    var statusWithValue = statuses[sId].Split('*');
                    if (statusWithValue.Length >= 2)
                    {
                        // A fixed '.' decimal separator makes "0.5" parse the same way whatever
                        // the system culture is.
                        var numFormat = new NumberFormatInfo();
                        numFormat.NumberDecimalSeparator = ".";
                        if (!float.TryParse(statusWithValue[1], NumberStyles.Float | NumberStyles.AllowThousands, numFormat, out var res))
                        {
                            Debug.LogError($"Incorrect status data for scenerio for tribe [{_StartingTribes[i]}]");
                            continue;
                        }
                        filledStatuses.Add(new Tuple<string, float>(statusWithValue[0], res));
                    }
                }

                StatusesByTribeId[_StartingTribes[i]] = filledStatuses;
			}

            #endregion
        }

        /// <summary>
        /// The three initial-data getters return 0, 0 or a new empty list for ids that are not
        /// starting tribes.
        /// </summary>
        public int GetInitialExperienceForTribeById(string id)
        {
            return ExperienceByTribeId.TryGetValue(id, out var res) ? res : default;
        }

        public int GetInitialPopulationForStartingTribeById(string id)
        {
            return PopulationByTribeId.TryGetValue(id, out var res) ? res : default;
        }

        public List<Tuple<string, float>> GetInitialStatusesForTribeById(string id)
        {
            return StatusesByTribeId.TryGetValue(id, out var res) ? res : new List<Tuple<string, float>>();
        }

		/// <summary>
		/// Returns the second item of the first leader tuple whose first item equals the tribe id,
		/// and falls back to an empty string when none matches.
		/// </summary>
		public string GetStartingLeaderIdByTribeId(string id)
		{
			return StartingLeaders.FirstOrDefault((t) => { return t.Item1 == id; })?.Item2 ?? "";
		}

		public bool ShouldContentLocksBeRemoved => Asset.Data.RemoveAllContentLocks; 
    }
}
