/*
 * Sets one need to a fixed value on part of a cluster's citizens. Execute requires a context that
 * is both a cluster context and a citizen context. It builds a pool with the context's own
 * citizens first, followed by the rest of the chosen cluster in shuffled order, leaving out anyone
 * already in the need's effect history. Subclasses decide how many citizens to affect from value 2
 * and the cluster size. Each affected citizen is added to the history, so later runs skip them.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    public abstract class PCEffectCityClusterSetNeedValueBase : PCEffectCity
    {
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;

        /// <summary>
        /// Receives the cluster size counted before history exclusions and returns how many
        /// citizens should get the need.
        /// </summary>
        protected abstract int GetNumberOfCitizensToSet(PCEffectDescription effectDescription, int citizensCount);

        protected override int RequiredNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // Both context interfaces are required and the cluster context must hold at least one
            // key; the first key picks the cluster.
            if (!(context is IConditionClusterContext clusterContext) || clusterContext.GetClusterKeys().Count == 0 ||
                !(context is IConditionCitizenContext citizenContext))
            {
                Debug.LogError("Not proper context");
                return;
            }

            int needValue;
            if (!TryParseToInt(effectDescription.Values[1], out needValue))
            {
                // An unparseable need value returns without logging.
                return;
            }

            string needId = effectDescription.Values[0];

            HashSet<PCCitizen> allCitizensInCluster = new HashSet<PCCitizen>(
                clusterContext.GetCluster(clusterContext.GetClusterKeys().First()).ClusterCitizenManager.Citizens);
            List<PCCitizen> citizensToAffectPool = new List<PCCitizen>(allCitizensInCluster.Count);

            // remove citizens with need effects
            HashSet<PCCitizen> citizensWithNeedsEffect;
            // Citizens already affected for this need are excluded; a need with no history yet
            // gets an empty set.
            if (!NeedsDataManager.GetState().CitizensNeedEffectsHistory.TryGetValue(needId, out citizensWithNeedsEffect))
            {
                citizensWithNeedsEffect = new HashSet<PCCitizen>();
            }

            // Context citizens go first in the pool, so they are affected before any random
            // cluster members. Each one is removed from the cluster set so it isn't added twice.
            foreach (int citizenContextKey in citizenContext.GetCitizenKeys())
            {
                PCCitizen citizen = citizenContext.GetCitizen(citizenContextKey);
                if (!citizensWithNeedsEffect.Contains(citizen))
                {
                    citizensToAffectPool.Add(citizen);
                    allCitizensInCluster.Remove(citizen);
                }
            }

            // Computed after moving context citizens into the pool but before dropping history
            // citizens. E.g. a 10-citizen cluster with 2 context citizens and 3 in history gives 8
            // + 2 = 10.
            int allCitizensInClusterBeforeEffect = allCitizensInCluster.Count + citizensToAffectPool.Count;
            foreach (PCCitizen clusterCitizen in citizensWithNeedsEffect)
            {
                allCitizensInCluster.Remove(clusterCitizen);
            }

            // randomize all citizens in cluster without need effects
            List<PCCitizen> allCitizensInClusterWithoutEffects = allCitizensInCluster.ToList();
            allCitizensInClusterWithoutEffects.Shuffle();
            citizensToAffectPool.AddRange(allCitizensInClusterWithoutEffects);

            // Nothing is set or logged when no eligible citizen remains.
            if (citizensToAffectPool.Count <= 0)
            {
                return;
            }
            
            // set need values for random/pool of citizens
            Mathf.Min(
                    GetNumberOfCitizensToSet(effectDescription, allCitizensInClusterBeforeEffect),
                    citizensToAffectPool.Count)
                .Times(i =>
                {
                    // The first min(requested, pool size) pool entries get the value. E.g. a
                    // request of 4 with 2 context citizens sets both of them plus 2 random cluster
                    // members.
                    citizensToAffectPool[i].SetNeed(needId, needValue);
                    NeedsDataManager.GetState().AddCitizenNeedEffectToHistory(needId, citizensToAffectPool[i]);
                });

            AddLog(needId);
        }
        
        /// <summary>
        /// Falls back to the raw need id when the need has no name.
        /// </summary>
        private void AddLog(string needId)
        {
            string needName = NeedsDataManager.GetNeedName(needId);
            if (needName.IsNullOrEmpty())
            {
                needName = needId;
            }

            var placeholders = new System.Collections.Generic.Dictionary<string, string>()
            {
                ["Need"] = needName
            };
            AddLog(PCGameEventsLogEntry.ELogType.Neutral, placeholders);
        }
    }
}
