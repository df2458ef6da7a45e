/*
 * Shared flow for status effects scoped to a cluster and a tribe. Execute reads the cluster id
 * from Values[1] and the tribe id from Values[3], resolves both through the context, and hands
 * them to the subclass. The subclass filters the tribe's citizens by cluster and calls AddStatus.
 * AddStatus reads the status id from Values[4] and an optional duration from Values[6], asks the
 * subclass how many citizens to affect, shuffles the list, applies the status and logs once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    public abstract class PCEffectCityClusterTribeBase : PCEffectCity
    {
        /// <summary>
        /// Injected source of status definitions, used both for the tribe-wide check and for the
        /// status log.
        /// </summary>
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;

        protected abstract void Execute(PCEffectDescription effectDescription, PCCluster cluster, PCCitizenTribe tribe);
        protected abstract int GetNumberOfCitizensToAddStatus(PCEffectDescription effectDescription, int citizensCount);
        
        protected override int RequiredNumberOfValues => 4;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            if (!(context is IConditionClusterContext conditionClusterContext))
            {
                Debug.LogError("Not proper cluster context");
                return;
            }
            // Values[0] and Values[2] are not read here; a failed int parse stops the effect after
            // the parse helper's warning.
            if (!TryParseToInt(effectDescription.Values[1], out int clusterId)) return;
            PCCluster cluster = conditionClusterContext.GetCluster(clusterId);

            if (!(context is IConditionTribeContext conditionTribeContext))
            {
                Debug.LogError("Not proper tribe context");
                return;
            }
            if (!TryParseToInt(effectDescription.Values[3], out int tribeId)) return;
            PCCitizenTribe tribe = conditionTribeContext.GetTribe(tribeId);

            Execute(effectDescription, cluster, tribe);
        }

        protected List<PCCitizen> GetCitizensFrom(PCCluster cluster, PCCitizenTribe tribe)
        {
            // Citizens without a cluster citizen manager are excluded, so only citizens assigned
            // to this cluster count.
            return tribe.Citizens.FindAll(citizen => citizen.ClusterCitizenManager != null && citizen.ClusterCitizenManager.Cluster == cluster).ToList();
        }
        
        protected void AddStatus(PCEffectDescription effectDescription, List<PCCitizen> citizens)
        {
            // More than six values means a timed status; otherwise -1 is passed as the duration.
            bool isTemporaryStatusAdded = effectDescription.Values.Count > 6;
            int durationInTicks = -1;
            if (isTemporaryStatusAdded && !TryParseToInt(effectDescription.Values[6], out durationInTicks))
            {
                Debug.LogError("Could not parse value to int: " + effectDescription.Values[6]);
                return;
            }

            string statusId = effectDescription.Values[4];
            // A null or empty citizen list adds nothing and writes no log.
            if (!citizens.IsNullOrEmpty())
            {
                int affectedCitizens = 0;
                // Tribe-wide statuses are rejected before any citizen is changed.
                if (NeedsDataManager.GetStatusInstanceByID(statusId).IsTribeWide)
                {
                    Debug.LogError($"[GetType] effect should not be used for TribeWide status [{statusId}]");
                    return;
                }
                
                affectedCitizens = GetNumberOfCitizensToAddStatus(effectDescription, citizens.Count);
                // Shuffling first makes the affected citizens a random subset when the count is
                // smaller than the list.
                citizens.Shuffle();
                if (isTemporaryStatusAdded)
                {
                    affectedCitizens.Times(i => citizens[i].AddStatus(statusId, durationInTicks, true));
                }
                else
                {
                    affectedCitizens.Times(i => citizens[i].AddStatus(statusId, -1, true));
                }
                
                // All the citizens share the tribe because of the filter, so the first citizen's
                // tribe labels the log.
                AddStatusLog(NeedsDataManager, citizens[0].Tribe,affectedCitizens,statusId);
            }
        }
    }
}
