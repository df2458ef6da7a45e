/*
 * Snapshots city state when a quest is registered, keyed by quest ID: the total citizen count,
 * each tribe's citizen count, and each resource's average balance over a configured number of
 * cycles. Later queries read these fixed baselines through the Is…Saved and TryGet… pairs, which
 * never touch live data. UnregisterQuest drops all three snapshots for the ID. Registering the
 * same ID again replaces the earlier baseline rather than merging with it.
 */
using Sirenix.Utilities;
using System.Collections.Generic;
using System.Linq;
using Zenject;
using PC.Citizens;
using UnityEngine;

namespace PC.Quests
{
	public class PCQuestsData : IXRANEX.VMSerializableScriptableObject
    {
        [Inject]
        PCCitizenManager CitizenManager;
        [Inject]
        PCResourceManager ResourceManager;
        [Inject]
        PCDefaults Defaults;

        [SerializeField]
        private Dictionary<string, int> FixedCityPopulationCountByQuestID = new Dictionary<string, int>();
        /// <summary>
        /// Quest ID to (tribe ID to citizen count); a fresh inner dictionary is built on each
        /// registration, so snapshots of different quests never share a map.
        /// </summary>
        [SerializeField]
        private Dictionary<string, Dictionary<string, int>> FixedPopulationCountByTribeIdByQuestID = new Dictionary<string, Dictionary<string, int>>();
        [SerializeField]
        private Dictionary<string, Dictionary<string, int>> FixedResourceBalanceByResourceIdByQuestID = new Dictionary<string, Dictionary<string, int>>();

        public void RegisterQuest(string questID)
        {
            SetCurrentPopulationsCounts(questID);
            SetCurrentResourceBalance(questID);
        }
        public void UnregisterQuest(string questID)
        {
            // Removing an absent key changes nothing in a Dictionary, so unregistering an unknown
            // ID, or the same ID twice, does nothing.
            FixedCityPopulationCountByQuestID.Remove(questID);
            FixedPopulationCountByTribeIdByQuestID.Remove(questID);
            FixedResourceBalanceByResourceIdByQuestID.Remove(questID);
        }
        private void SetCurrentResourceBalance(string questID)
        {
            Dictionary<string, int> resourceBalanceByResourceId = new Dictionary<string, int>();

            // The resource keys are copied to a list before looping. Each stored value is the
            // state's average over Defaults.AverageBalanceCyclesCount cycles, not the resource's
            // current amount.
            foreach (string resourceId in ResourceManager.GetState().ResourceById.Keys.ToList())
            {
                resourceBalanceByResourceId[resourceId] = ResourceManager.GetState().AvarageBalance(resourceId, Defaults.AverageBalanceCyclesCount);
            }

            FixedResourceBalanceByResourceIdByQuestID[questID] = resourceBalanceByResourceId;
        }
        public bool IsResourceBalanceDataSaved(string questID, string resourceID)
        {
            return FixedResourceBalanceByResourceIdByQuestID.ContainsKey(questID) && FixedResourceBalanceByResourceIdByQuestID[questID].ContainsKey(resourceID);
        }
        public bool TryGetSavedResourceBalanceCount(string questID, string resourceID, out int count)
        {
            // The out value is 0 whenever nothing is saved, so callers must check the return value
            // to tell a missing snapshot from a saved zero.
            count = 0;
            if (IsResourceBalanceDataSaved(questID, resourceID) == false)
                return false;

            count = FixedResourceBalanceByResourceIdByQuestID[questID][resourceID];
            return true;
        }
        private void SetCurrentPopulationsCounts(string questID)
        {
            // Counts every citizen the manager returns, independently of the per-tribe totals
            // built below.
            FixedCityPopulationCountByQuestID[questID] = CitizenManager.GetAllCitizens().Count();

            Dictionary<string, int> populationByTribeId = new Dictionary<string, int>();
            foreach (var tribe in CitizenManager.GetTribes())
            {
                // Keyed by the tribe's GetId(); if two tribes share an ID, the later one's count
                // overwrites the earlier.
                populationByTribeId[tribe.GetId()] = tribe.Citizens.Count;
            }
            FixedPopulationCountByTribeIdByQuestID[questID] = populationByTribeId;
        }
        public bool IsCityPopulationDataSaved(string questID)
        {
            return FixedCityPopulationCountByQuestID.ContainsKey(questID);
        }
        public bool TryGetSavedCityPopulationCount(string questID, out int count)
        {
            count = 0;
            if (IsCityPopulationDataSaved(questID) == false)
                return false;

            count = FixedCityPopulationCountByQuestID[questID];
            return true;
        }
        public bool IsTribePopulationDataSaved(string questID, string tribeId)
        {
            // Both levels are checked, so a tribe absent at registration time returns false
            // instead of throwing on the inner lookup.
            return FixedPopulationCountByTribeIdByQuestID.ContainsKey(questID) && FixedPopulationCountByTribeIdByQuestID[questID].ContainsKey(tribeId);
        }
        public bool TryGetSavedTribePopulationCount(string questID, string tribeId, out int count)
        {
            count = 0;
            if (IsTribePopulationDataSaved(questID, tribeId) == false)
                return false;

            count = FixedPopulationCountByTribeIdByQuestID[questID][tribeId];
            return true;
        }
    }
}
