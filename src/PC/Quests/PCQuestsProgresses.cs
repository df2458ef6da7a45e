/*
 * Counts, per quest ID, the resources produced, scavenged and gained, citizen deaths both in total
 * and by cause status and tribe, and thefts. Tracking is opt-in: a quest's counter exists only
 * after a getter has been called for that quest (and, for resources, for that resource). The
 * Increase methods update only counters whose entries already exist. Produced and scavenged
 * increments also feed the gained counter. UnregisterQuest removes every counter for the ID.
 */
using PC.Citizens;
using PC.Citizens.Needs;
using Sirenix.Utilities;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Quests
{
    public class PCQuestsProgresses : IXRANEX.VMSerializableScriptableObject
    {
        [Inject]
        PCCitizenManager CitizenManager;

        [SerializeField]
        Dictionary<string, Dictionary<PCResource, int>> ProducedResourcesByQuestID = new Dictionary<string, Dictionary<PCResource, int>>();
        [SerializeField]
        Dictionary<string, Dictionary<PCResource, int>> ScavengedResourcesByQuestID = new Dictionary<string, Dictionary<PCResource, int>>();
        [SerializeField]
        Dictionary<string, Dictionary<PCResource, int>> GainedResourcesByQuestID = new Dictionary<string, Dictionary<PCResource, int>>();
        [SerializeField]
        Dictionary<string, int> DeathsByQuestID = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by the pair of the cause status's ID and the tribe ID.
        /// </summary>
        [SerializeField]
        Dictionary<string, Dictionary<(string statusId, string tribeId), int>> DeathsByQuestIDByCauseID = new Dictionary<string, Dictionary<(string statusId, string tribeId), int>>();
        [SerializeField]
        Dictionary<string, int> StolenResourcesCountByQuestID = new Dictionary<string, int>();

        public int GetProducedResource(string questID, PCResource resource)
        {
            return GetResourceCount(questID, resource, ProducedResourcesByQuestID);
        }
        public int GetScavengedResource(string questID, PCResource resource)
        {
            return GetResourceCount(questID, resource, ScavengedResourcesByQuestID);
        }
        public int GetGainedResource(string questID, PCResource resource)
        {
            return GetResourceCount(questID, resource, GainedResourcesByQuestID);
        }
        public int GetDeaths(string questID, PCCitizenStatusInstance causeStatus, string tribeID)
        {
            // Unlike the resource getters, this does not insert an unseen cause and tribe pair;
            // that pair is created with 1 on its first death once the quest's inner map exists.
            if (DeathsByQuestIDByCauseID.TryGetValue(questID, out var deathCounter))
            {
                if (deathCounter.TryGetValue((causeStatus.GetId(), tribeID), out int value))
                {
                    return value;
                }
                else
                    return 0;
            }
            else
            {
                // Creating the empty inner map enrolls the quest, so deaths after this first call
                // are counted and earlier ones are not.
                DeathsByQuestIDByCauseID.Add(questID, new Dictionary<(string, string), int>());
                return 0;
            }
        }
        public int GetDeaths(string questID)
        {
            if (DeathsByQuestID.TryGetValue(questID, out int value))
            {
                return value;
            }
            else
            {
                // Adding 0 starts this quest's total from now; deaths before the first call are
                // not included.
                DeathsByQuestID.Add(questID, 0);
                return 0;
            }
        }
        public int GetStolenResourcesCount(string questID)
        {
            if (StolenResourcesCountByQuestID.TryGetValue(questID, out int value))
            {
                return value;
            }
            else
            {
                StolenResourcesCountByQuestID.Add(questID, 0);
                return 0;
            }
        }
        /// <summary>
        /// Both levels are created on demand, so a first call returns 0 and starts tracking. For
        /// example, GetProducedResource("q", wood) adds wood:0, and a later
        /// IncreaseProducedResource(wood, 5) makes it 5.
        /// </summary>
        public int GetResourceCount(string questID, PCResource resource, Dictionary<string, Dictionary<PCResource, int>> resourceDictionary)
        {
            if (resourceDictionary.TryGetValue(questID, out var valueDictionary) == false)
            {
                valueDictionary = new Dictionary<PCResource, int>();
                resourceDictionary.Add(questID, valueDictionary);
            }

            if (valueDictionary.TryGetValue(resource, out int value) == false)
            {
                valueDictionary.Add(resource, 0);
            }

            return value;
        }
        public void IncreaseDeathsCounter(PCCitizenStatusInstance causeStatus, string tribeID)
        { 
            // The keys are copied to a list so the loop does not enumerate the dictionary it
            // writes to; every enrolled quest gets one more death.
            foreach (var key in DeathsByQuestID.Keys.ToList())
            {
                DeathsByQuestID[key]++;
            }
            foreach (var key in DeathsByQuestIDByCauseID.Keys.ToList())
            {
                var deathCauseWithTribe = (causeStatus.GetId(), tribeID);
                var deathCounter = DeathsByQuestIDByCauseID[key];
                if (deathCounter.ContainsKey(deathCauseWithTribe))
                {
                    deathCounter[deathCauseWithTribe]++;
                }
                else
                {
                    // A pair seen for the first time starts at 1, for every enrolled quest,
                    // whether or not that pair was ever queried.
                    deathCounter[deathCauseWithTribe] = 1;
                }
            }
        }
        public void IncreaseStolenResources(int count)
        {
            // Each enrolled quest's count goes up by one per call.
            foreach (var key in StolenResourcesCountByQuestID.Keys.ToList())
            {
                StolenResourcesCountByQuestID[key]++;
            }
        }
        public void IncreaseProducedResources(PCResourceSet resourceSet)
        {
            IncreaseResources(resourceSet, ProducedResourcesByQuestID);
        }
        public void IncreaseScavengedResources(PCResourceSet resourceSet)
        {
            IncreaseResources(resourceSet, ScavengedResourcesByQuestID);
        }
        private void IncreaseResources(PCResourceSet resourceSet, Dictionary<string, Dictionary<PCResource, int>> resourceDictionary)
        {
            foreach (var kvp in resourceSet.ValueByResource)
            {
                IncreaseResource(kvp.Key, kvp.Value, resourceDictionary);
            }
        }
        public void IncreaseProducedResource(PCResource resource, int value)
        {
            IncreaseResource(resource, value, ProducedResourcesByQuestID);
        }
        public void IncreaseScavengedResource(PCResource resource, int value)
        {
            IncreaseResource(resource, value, ScavengedResourcesByQuestID);
        }
        public void IncreaseGainedResource(PCResource resource, int value)
        {
            IncreaseResource(resource, value, GainedResourcesByQuestID, false);
        }
        /// <summary>
        /// increaseGained defaults to true, so produced and scavenged amounts are also added to the
        /// gained counter; the gained path passes false so the amount is not added twice. With wood
        /// queried on all three counters, IncreaseScavengedResource(wood, 3) adds 3 to scavenged
        /// and 3 to gained.
        /// </summary>
        private void IncreaseResource(PCResource resource, int value, Dictionary<string, Dictionary<PCResource, int>> resourceDictionary, bool increaseGained = true)
        {
            IncreaseResourceInDictionary(resource, value, resourceDictionary);
            if (increaseGained)
                IncreaseGainedResource(resource, value);
        }
        private void IncreaseResourceInDictionary(PCResource resource, int value, Dictionary<string, Dictionary<PCResource, int>> resourceDictionary)
        {
            // Only quests that already hold the resource key are changed. The outer dictionary can
            // be enumerated directly because only the inner dictionaries are written.
            foreach (var valueDictionaryKVP in resourceDictionary)
            {
                if (valueDictionaryKVP.Value.ContainsKey(resource))
                {
                    valueDictionaryKVP.Value[resource] += value;
                }
            }
        }
        /// <summary>
        /// Drops all six counters, so a later getter call for the same ID starts again from 0.
        /// </summary>
        public void UnregisterQuest(string questID)
        {
            ProducedResourcesByQuestID.Remove(questID);
            ScavengedResourcesByQuestID.Remove(questID);
            GainedResourcesByQuestID.Remove(questID);
            DeathsByQuestID.Remove(questID);
            DeathsByQuestIDByCauseID.Remove(questID);
            StolenResourcesCountByQuestID.Remove(questID);
        }
    }
}
