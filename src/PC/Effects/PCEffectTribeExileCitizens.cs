/*
 * Exiles some of the target tribe's citizens, taking the larger of a percentage of all citizens
 * and a fixed count. A fourth value can send them to a cluster chosen from the condition context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeExileCitizens", menuName = "PC/Effects/Tribe/ExileCitizens")]
    public class PCEffectTribeExileCitizens : PCEffectTribe
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValues => 2;

        protected override int MaxAllowedNumberOfValues => 4;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            if (!TryParseToFloat(effectDescription.Values[0], out float percentage))
            {
                Debug.LogError("PCEffectCityExileCitizens: incorrect float paramater format");
            }

            // The percentage applies to all citizens known to the citizen manager, not just this
            // tribe; Convert.ToInt32 rounds to nearest with halves to even, so 0.25 of 10 is 2.5
            // and gives 2.
            var percentageResult = Convert.ToInt32(percentage * CitizenManager.GetAllCitizens().Count());                  

            // A parse failure here or for the cluster ID is logged but does not stop the effect.
            if(!TryParseToInt(effectDescription.Values[1], out int exilCount))
            {
                Debug.LogError("PCEffectCityExileCitizens: incorrect int paramater format");
            }

            PCCluster targetCluster = null;
            // The fourth value picks the cluster by context index only when the context is a
            // cluster context; otherwise targetCluster stays null.
            if (effectDescription.Values.Count >= 4)
            {
                if (context is IConditionClusterContext clusterContext)
                {
                    if (!TryParseToInt(effectDescription.Values[3], out int clusterId))
                    {
                        Debug.LogError("PCEffectCityExileCitizens: incorrect int paramater format");
                    }
                    targetCluster = clusterContext.GetCluster(clusterId);
                }
            }

            // Example: 0.1 of 50 citizens gives 5 and the fixed count is 3, so 5 are exiled.
            var totalCitizensCount = Math.Max(percentageResult, exilCount);

            tribe.TribeCitizensManager.ExileCitizens(totalCitizensCount, targetCluster);

            AddLog(totalCitizensCount, tribe);
        }

        private void AddLog(int valueToAdd, PCCitizenTribe tribe)
        {
            Dictionary<string, string> values = new Dictionary<string, string>()
            {
                ["Value"] = valueToAdd.ToString(),
                ["Tribe"] = tribe.GetName()
            };

            AddLog(GetEffectValueProfit(valueToAdd, false), values);
        }
    }
}
